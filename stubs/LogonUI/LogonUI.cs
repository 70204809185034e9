// Stand-in for the Windows logon host (LogonUI.exe, and the CredUI broker), which loads a credential
// provider and drives it through ICredentialProvider and ICredentialProviderCredential. It loads the
// provider's assembly in process (no COM activation), creates its provider class and runs the
// commands it reads, one a line, printing each page and field the provider shows. Windows' own
// work after GetSerialization (handing the packed credential to LSA) is not done here: the
// "result" command says what LSA answered, and ReportResult gets it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using CredProvider.NET.Interop2;
using Serilog.Core;
using Serilog.Events;

namespace GateKeeper.Stubs.LogonUI
{
    public sealed class LogonUI : ICredentialProviderEvents, ICredentialProviderCredentialEvents, ILogEventSink
    {
        private readonly ICredentialProvider _provider;
        private readonly TextWriter _out;
        private readonly AutoResetEvent _changed = new AutoResetEvent(false);
        private readonly List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR> _fields = new List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>();
        private readonly List<string> _values = new List<string>();
        private ICredentialProviderCredential _credential;
        private string _shown;
        private volatile bool _reselect;

        public LogonUI(ICredentialProvider provider, TextWriter output)
        {
            _provider = provider;
            _out = output;
        }

        /// <summary>
        /// The provider class in an assembly: the public class that implements ICredentialProvider.
        /// </summary>
        public static ICredentialProvider Load(string assemblyPath)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(assemblyPath));
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string file = Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            var type = Assembly.LoadFrom(assemblyPath).GetExportedTypes().Single(t => IsProvider(t) && !t.IsAbstract);
            return (ICredentialProvider)Activator.CreateInstance(type);
        }

        /// <summary>
        /// A type that this host cannot load (one built on a library that is not here, such as WPF) is no provider.
        /// </summary>
        private static bool IsProvider(Type type)
        {
            try
            {
                return typeof(ICredentialProvider).IsAssignableFrom(type);
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the scenario, advises, shows the first page, then runs the commands. Returns false
        /// when the provider refuses the scenario or a command fails.
        /// </summary>
        public bool Run(_CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario, TextReader commands)
        {
            // Flags are always 0 here, also under credui, where the CredUI broker passes the
            // caller's CREDUIWIN flags.
            int hr = _provider.SetUsageScenario(scenario, 0);
            _out.WriteLine($"SetUsageScenario({scenario}) = {Hr(hr)}");
            if (hr != 0)
                return false;
            // The provider's log goes to its file; its lines are shown here too.
            var providerLog = Serilog.Log.Logger;
            Serilog.Log.Logger = new Serilog.LoggerConfiguration().MinimumLevel.Information().WriteTo.Logger(providerLog).WriteTo.Sink(this).CreateLogger();
            _out.WriteLine($"Advise = {Hr(_provider.Advise(this, 1))}");
            bool ok = true;
            try
            {
                Refresh();
                string line;
                while (ok && (line = commands.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    _out.WriteLine("> " + line);
                    ok = Command(line);
                    if (_changed.WaitOne(ok ? 300 : 0))
                        Refresh();
                }
            }
            finally
            {
                _credential?.UnAdvise();
                _provider.UnAdvise();
                Serilog.Log.Logger = providerLog;
            }
            return ok;
        }

        private bool Command(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1] : "";
            switch (words[0])
            {
                case "show":
                    Refresh();
                    return true;
                case "set":
                    {
                        string[] parts = rest.Split(new[] { '=' }, 2);
                        return Check("SetStringValue", _credential.SetStringValue(Field(parts[0]), parts.Length > 1 ? parts[1] : ""));
                    }
                case "click":
                    return Check("CommandLinkClicked", _credential.CommandLinkClicked(Field(rest)));
                case "submit":
                    {
                        int hr = _credential.GetSerialization(out var response, out var serialization, out string text, out var icon);
                        _out.WriteLine($"GetSerialization = {Hr(hr)}: {response}, {serialization.cbSerialization} bytes for package {serialization.ulAuthenticationPackage}, status {icon} \"{text}\"");
                        return true;
                    }
                case "result":
                    {
                        string[] codes = rest.Split(' ');
                        int status = Convert.ToInt32(codes[0], 16), substatus = codes.Length > 1 ? Convert.ToInt32(codes[1], 16) : 0;
                        int hr = _credential.ReportResult(status, substatus, out string text, out var icon);
                        _out.WriteLine($"ReportResult({status:X8}, {substatus:X8}) = {Hr(hr)}: status {icon} \"{text}\"");
                        return true;
                    }
                case "serialize":
                    {
                        // serialize CLSID [TEXT]: a credential handed on from outside (Remote Desktop's, CredSSP) for
                        // the provider with that CLSID, TEXT as its buffer.
                        string[] parts = rest.Split(new[] { ' ' }, 2);
                        byte[] data = parts.Length > 1 ? Encoding.Unicode.GetBytes(parts[1]) : new byte[0];
                        var serialization = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
                        {
                            clsidCredentialProvider = new Guid(parts[0]),
                            cbSerialization = (uint)data.Length,
                            rgbSerialization = data.Length == 0 ? IntPtr.Zero : Marshal.AllocCoTaskMem(data.Length)
                        };
                        if (data.Length > 0)
                            Marshal.Copy(data, 0, serialization.rgbSerialization, data.Length);
                        _out.WriteLine($"SetSerialization = {Hr(_provider.SetSerialization(ref serialization))}");
                        Marshal.FreeCoTaskMem(serialization.rgbSerialization);
                        return true;
                    }
                case "wait":
                    {
                        // wait TEXT: until a field of the page shows TEXT (30 s at most).
                        var end = DateTime.Now.AddSeconds(30);
                        while (!_values.Any(v => v.IndexOf(rest, StringComparison.OrdinalIgnoreCase) >= 0) &&
                               !_fields.Any(f => (f.pszLabel ?? "").IndexOf(rest, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            if (DateTime.Now > end)
                            {
                                _out.WriteLine($"timed out waiting for \"{rest}\"");
                                return false;
                            }
                            if (_changed.WaitOne(200))
                                Refresh();
                        }
                        return true;
                    }
                case "sleep":
                    Thread.Sleep(int.Parse(rest));
                    return true;
                default:
                    _out.WriteLine("commands: show, set FIELD=TEXT, click FIELD, submit, result NTSTATUS [SUBSTATUS], serialize CLSID [TEXT], wait TEXT, sleep MS");
                    return false;
            }
        }

        /// <summary>
        /// A field by its number, or by its label or text as shown.
        /// </summary>
        private uint Field(string name)
        {
            name = name.Trim();
            if (uint.TryParse(name, out uint index))
                return index;
            for (int i = 0; i < _fields.Count; i++)
                if (string.Equals(_fields[i].pszLabel, name, StringComparison.OrdinalIgnoreCase) || string.Equals(_values[i], name, StringComparison.OrdinalIgnoreCase))
                    return (uint)i;
            throw new ArgumentException("no field " + name);
        }

        private bool Check(string call, int hr)
        {
            _out.WriteLine($"{call} = {Hr(hr)}");
            return hr == 0;
        }

        /// <summary>
        /// What the logon host does when it starts and on CredentialsChanged: it reads the field
        /// descriptors and the credentials again, and selects the default credential when it is new.
        /// </summary>
        private void Refresh()
        {
            _provider.GetFieldDescriptorCount(out uint count);
            _fields.Clear();
            IntPtr slot = Marshal.AllocCoTaskMem(IntPtr.Size);
            for (uint i = 0; i < count; i++)
            {
                _provider.GetFieldDescriptorAt(i, slot);
                IntPtr descriptor = Marshal.ReadIntPtr(slot);
                _fields.Add(Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(descriptor));
                Marshal.DestroyStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(descriptor);
                Marshal.FreeCoTaskMem(descriptor);
            }
            Marshal.FreeCoTaskMem(slot);

            _provider.GetCredentialCount(out uint credentials, out uint selected, out int autoLogon);
            // Only the default credential is fetched, so only that tile exists here; the logon
            // host calls GetCredentialAt for every credential and shows each as a tile.
            _provider.GetCredentialAt(selected, out var credential);
            if (!ReferenceEquals(credential, _credential))
            {
                // The replaced credential gets no SetDeselected here; the logon host calls it when
                // a tile loses selection.
                _credential?.UnAdvise();
                _credential = credential;
                _credential.Advise(this);
                _reselect = true;
            }
            // The tile stays selected: after CredentialsChanged the host selects it again, and the
            // credential answers whether to log on at once.
            int autoSubmit = 0;
            if (_reselect)
            {
                _reselect = false;
                _credential.SetSelected(out autoSubmit);
            }

            _values.Clear();
            var page = new StringBuilder($"page {credential.GetType().Name}: {count} fields, credential {selected + 1} of {credentials}, auto-logon {autoLogon}");
            for (uint i = 0; i < count; i++)
            {
                _credential.GetFieldState(i, out var state, out var interactive);
                string value = Value(i, _fields[(int)i].cpft);
                _values.Add(value);
                page.Append($"\n  [{i}] {_fields[(int)i].cpft.ToString().Substring(5)} \"{_fields[(int)i].pszLabel}\"{(value.Length > 0 ? " = \"" + value + "\"" : "")}{(state == _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN ? " (hidden)" : "")}{(interactive == _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED ? " (focused)" : "")}");
            }
            // A page is printed when it first shows and when a field of it changes.
            if (page.ToString() != _shown)
                _out.WriteLine(_shown = page.ToString());
            if (autoSubmit != 0 || autoLogon != 0)
                Command("submit");
        }

        private string Value(uint field, _CREDENTIAL_PROVIDER_FIELD_TYPE type)
        {
            switch (type)
            {
                case _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE:
                    return _credential.GetBitmapValue(field, out IntPtr bitmap) == 0 && bitmap != IntPtr.Zero ? "(image)" : "";
                case _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_CHECKBOX:
                    _credential.GetCheckboxValue(field, out int isChecked, out string label);
                    return (isChecked != 0 ? "[x] " : "[ ] ") + label;
                case _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON:
                    _credential.GetSubmitButtonValue(field, out uint adjacent);
                    return "next to " + adjacent;
                case _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMBOBOX:
                    _credential.GetComboBoxValueCount(field, out uint items, out uint chosen);
                    return string.Join(" | ", Enumerable.Range(0, (int)items).Select(i => { _credential.GetComboBoxValueAt(field, (uint)i, out string item); return (i == chosen ? "*" : "") + item; }));
                default:
                    return _credential.GetStringValue(field, out string text) == 0 ? text ?? "" : "";
            }
        }

        private static string Hr(int hr) => hr == 0 ? "S_OK" : $"0x{hr:X8}";

        public int CredentialsChanged(ulong upAdviseContext)
        {
            _reselect = true;
            _changed.Set();
            return 0;
        }

        public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, string psz)
        {
            // Any field event, whatever its field or value, makes the whole page be read again
            // here; the logon host applies the value it is given to that one field.
            _changed.Set();
            return 0;
        }

        public int SetFieldCheckbox(ICredentialProviderCredential pcpc, uint dwFieldID, int bChecked, string pszLabel) => SetFieldString(pcpc, dwFieldID, pszLabel);

        public int SetFieldComboBoxSelectedItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwSelectedItem) => SetFieldString(pcpc, dwFieldID, null);

        public int DeleteFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwItem) => SetFieldString(pcpc, dwFieldID, null);

        public int AppendFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, string pszItem) => SetFieldString(pcpc, dwFieldID, pszItem);

        public int SetFieldSubmitButton(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwAdjacentTo) => SetFieldString(pcpc, dwFieldID, null);

        public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, uint cpfs) => SetFieldString(pcpc, dwFieldID, null);

        public int SetFieldInteractiveState(ICredentialProviderCredential pcpc, uint dwFieldID, uint cpfis) => SetFieldString(pcpc, dwFieldID, null);

        public int SetFieldBitmap(ICredentialProviderCredential pcpc, uint dwFieldID, IntPtr hbmp) => SetFieldString(pcpc, dwFieldID, null);

        public int OnCreatingWindow(out IntPtr phwndOwner)
        {
            // No owner window is given here, so a provider's own dialogs get none; the logon host
            // hands out its window for them.
            phwndOwner = IntPtr.Zero;
            return 0;
        }

        public void Emit(LogEvent logEvent)
        {
            string message = logEvent.RenderMessage();
            if (message.Trim().Length > 0)
                _out.WriteLine("  log: " + message.Split('\n')[0].TrimEnd() + (logEvent.Exception != null ? " (" + logEvent.Exception.GetType().Name + ")" : ""));
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !Enum.TryParse("CPUS_" + args[1], true, out _CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario))
            {
                Console.Error.WriteLine("usage: LogonUI PROVIDER.dll logon|unlock_workstation|credui|change_password|plap < commands");
                return 2;
            }
            return new LogonUI(LogonUI.Load(args[0]), Console.Out).Run(scenario, Console.In) ? 0 : 1;
        }
    }
}
