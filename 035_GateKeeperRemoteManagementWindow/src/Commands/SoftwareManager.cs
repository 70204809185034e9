using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Threading.Tasks;
using GateKeeper.RemoteManagement.Windows.Helpers;
using GateKeeperHub.RPC.Models;
using Microsoft.Win32;

namespace GateKeeper.RemoteManagement.Windows.Commands;

/// <summary>
/// Installed programs (the registry's Uninstall keys, 64- and 32-bit views), installed Windows
/// updates (WMI), and silent installs and uninstalls.
/// </summary>
public class SoftwareManager
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private static readonly HttpClient Downloader = new HttpClient();

    public IEnumerable<Application> GetInstalledApplications()
    {
        var applications = new List<Application>();
        // On 64-bit Windows, 32-bit programs register in the 32-bit view, so both views are read
        // to list every program.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var uninstallKey = baseKey.OpenSubKey(UninstallKey);
            // A view without the Uninstall key is skipped instead of failing the whole list.
            if (uninstallKey == null) continue;

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                using var appKey = uninstallKey.OpenSubKey(subKeyName);
                var name = appKey?.GetValue("DisplayName") as string;
                // Entries without a DisplayName are not listed.
                if (string.IsNullOrEmpty(name)) continue;

                applications.Add(new Application
                {
                    Name = name,
                    Version = appKey.GetValue("DisplayVersion") as string,
                    Publisher = appKey.GetValue("Publisher") as string,
                    InstallDate = WMIConverter.ConvertToDateTime(appKey.GetValue("InstallDate") as string),
                    UninstallString = appKey.GetValue("UninstallString") as string
                });
            }
        }

        // On a 32-bit system both views are the same keys.
        return applications.GroupBy(a => (a.Name, a.Version)).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Returns an empty or partial list if the WMI query fails.
    /// </summary>
    public IEnumerable<Update> GetWindowsUpdates()
    {
        var updates = new List<Update>();
        ManagementScope scope = new ManagementScope(@"root\CIMV2", new ConnectionOptions());
        // Only these four properties are read; a property WMI leaves null becomes an empty string.
        ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT HotFixID,Description,InstalledOn,InstalledBy FROM Win32_QuickFixEngineering"));

        try
        {
            // Get() and the enumeration both run inside the try, so a failure partway through
            // keeps the updates already read.
            foreach (ManagementObject mo in searcher.Get())
            {
                updates.Add(new Update
                {
                    HotFixId = mo["HotFixID"]?.ToString() ?? string.Empty,
                    Description = mo["Description"]?.ToString() ?? string.Empty,
                    InstalledOn = WMIConverter.ConvertToDateTime(mo["InstalledOn"]?.ToString()),
                    InstalledBy = mo["InstalledBy"]?.ToString() ?? string.Empty
                });
            }
        }
        catch (Exception)
        {
        }

        return updates;
    }

    /// <summary>
    /// Runs the installer quietly: an .msi through msiexec, anything else as it is with Arguments.
    /// An http(s) InstallerPath is downloaded first. Success is an exit code of 0.
    /// </summary>
    public async Task<Installation> RunInstall(Installation installation)
    {
        // ??= keeps a start time the caller already set; a new one is taken in UTC.
        installation.StartedAt ??= DateTime.Now.ToUniversalTime();
        var installerPath = installation.InstallerPath;
        // Only http and https paths are downloaded; any other path, a local one included, runs as
        // given.
        if (Uri.TryCreate(installerPath, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            // The file keeps the URL's last segment, so …/pkg/setup.msi becomes %TEMP%\setup.msi
            // and the .msi check below still sees the extension; an existing file of that name is
            // overwritten.
            installerPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(uri.LocalPath));
            // The file is closed before the installer runs, so it is complete and no longer open
            // for writing.
            await using (var file = File.Create(installerPath))
            {
                await using var download = await Downloader.GetStreamAsync(uri);
                await download.CopyToAsync(file);
            }
        }

        // /i installs, /qn shows no UI and /norestart prevents a restart; Arguments is appended
        // and may be empty.
        var exitCode = installerPath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
            ? await Run("msiexec.exe", $"/i \"{installerPath}\" /qn /norestart {installation.Arguments}")
            : await Run(installerPath, installation.Arguments ?? string.Empty);

        // Any non-zero exit code counts as a failure and is reported in the message.
        installation.Success = exitCode == 0;
        installation.Message = installation.Success ? "Installation completed." : $"Installation failed with exit code {exitCode}.";
        return installation;
    }

    /// <summary>
    /// Runs UninstallString: an msiexec product code is removed quietly (/x ... /qn), any other
    /// command runs as it is written. Success is an exit code of 0.
    /// </summary>
    public async Task<Installation> RunUninstall(Installation installation)
    {
        // A null command throws before anything runs.
        var command = installation.UninstallString?.Trim() ?? throw new ArgumentException("No uninstall command");
        var brace = command.IndexOf('{');
        // Only msiexec commands are rewritten. The product code runs from the first '{' to the
        // end, so "MsiExec.exe /I{1234}" gives "{1234}", and that is removed quietly with /x.
        var productCode = command.StartsWith("msiexec", StringComparison.OrdinalIgnoreCase) && brace >= 0 ? command[brace..] : null;

        var exitCode = productCode != null
            ? await Run("msiexec.exe", $"/x {productCode} /qn /norestart")
            : await Run("cmd.exe", $"/c \"{command}\"");

        installation.Success = exitCode == 0;
        installation.Message = installation.Success ? "Uninstallation completed." : $"Uninstallation failed with exit code {exitCode}.";
        return installation;
    }

    private static async Task<int> Run(string fileName, string arguments)
    {
        // With UseShellExecute false, Start returns a new process or throws. The wait has no
        // timeout and lasts as long as the program runs.
        using var process = System.Diagnostics.Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true })!;
        await process.WaitForExitAsync();
        return process.ExitCode;
    }
}
