/*
 * Lets the user choose a browser, its executable path and two Okta URLs, then saves them to
 * settings.json in the working directory. At startup the window loads any saved settings and
 * builds a list of installed browsers from the registry. That list lets the browser selector fill
 * in the executable path and warn when a browser is missing. Saving checks the fields and asks for
 * confirmation before writing a browser that is not installed.
 */
using GateKeeper.OktaCommon.Windows;
using HandyControl.Controls;
using HandyControl.Data;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.OktaConfig.Windows;

/// <summary>
/// Interaction logic for OktaConfigWindow.xaml
/// </summary>
public partial class OktaConfigWindow : System.Windows.Window
{
    private OktaLaunchSettings OktaLaunchSettings { get; set; }

    /// <summary>
    /// Filled once in the constructor from the registry, and read by both the selection handler and
    /// the save handler.
    /// </summary>
    private readonly List<Browser> Browsers = [];


    public OktaConfigWindow()
    {
        InitializeComponent();

        OktaLaunchSettings = File.Exists("settings.json")
            ? JsonConvert.DeserializeObject<OktaLaunchSettings>(File.ReadAllText("settings.json"))
            : null;

        // Must be filled before any selection change below, because the handler looks up paths in
        // this list.
        Browsers = GetBrowsers();

        if (OktaLaunchSettings != null)
        {
            // Setting the index raises SelectionChanged, which overwrites the path, so the saved
            // path is written back on the next line. Any value other than "chrome" selects the
            // second entry.
            browser.SelectedIndex = OktaLaunchSettings.Browser == "chrome" ? 0 : 1;
            application.Text = OktaLaunchSettings.Application;
            oktaURL.Text = OktaLaunchSettings.OktaURL;
            redirectURL.Text = OktaLaunchSettings.RedirectURL;
        }
        else
            browser_SelectionChanged(browser, null);
    }

    private void browser_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler can run before the path text box exists, so it returns early while that box
        // is still null.
        if (application == null) return;

        // The executable name is lowercased but SelectedValue is compared as-is, so the selector's
        // values must be lowercase names such as "chrome".
        var selected = Browsers.FirstOrDefault(x => x.App.ToLower() == (string)browser.SelectedValue);

        if (selected != null)
            application.Text = selected.Path;
        else
        {
            if (application != null) application.Text = "";

            Growl.Warning(new GrowlInfo
            {
                Message = "This browser is not installed",
                ShowDateTime = false
            });
        }
    }

    private void saveBtn_Click(object sender, RoutedEventArgs e)
    {
        if (!Validated())
        {
            Growl.Error(new GrowlInfo
            {
                Message = "Please fill in all the fields",
                ShowDateTime = false
            });

            return;
        }

        var selected = Browsers.FirstOrDefault(x => x.App.ToLower() == (string)browser.SelectedValue);

        var launchSettings = new OktaLaunchSettings
        {
            Application = application.Text,
            Browser = browser.SelectedValue as string,
            OktaURL = oktaURL.Text,
            RedirectURL = redirectURL.Text
        };

        if (selected == null)
        {
            Growl.Ask(new GrowlInfo
            {
                Message = "This browser is not installed. Continue?",
                ShowDateTime = false,
                ActionBeforeClose = isConfirmed =>
                {
                    if (isConfirmed)
                        WriteSettings(launchSettings);

                    // Returning true closes the prompt whether or not the user confirmed.
                    return true;
                }
            });

            return;
        }

        WriteSettings(launchSettings);
    }

    private static List<Browser> GetBrowsers()
    {
        // Reads both the 32-bit and the native registry views, skipping whichever key is missing.
        var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Clients\StartMenuInternet");
        var nativeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet");

        // Each subkey name is paired with the parent key it came from, so entries from both
        // registry views can be opened later.
        var subKeys = new[] { key, nativeKey }.Where(k => k != null)
            .SelectMany(k => k.GetSubKeyNames().Select(n => (k, n))).ToArray();
        var browsers = new List<Browser>();

        for (var i = 0; i < subKeys.Length; i++)
            try
            {
                var browser = new Browser();

                var subKey = subKeys[i].k.OpenSubKey(subKeys[i].n);
                browser.Name = (string)subKey.GetValue(null);

                var subKey2 = subKey.OpenSubKey(@"shell\open\command");
                // Entries without an open command give no executable path and are left out of the
                // list.
                if (subKey2 == null)
                    continue;

                browser.Path = subKey2.GetValue(null).ToString().Trim('\"');

                // Keeps the file name up to its first dot, so C:\Program
                // Files\Google\Chrome\Application\chrome.exe gives "chrome".
                browser.App = browser.Path.Split('\\').LastOrDefault().Split('.').FirstOrDefault();

                browsers.Add(browser);
            }
            catch (Exception)
            {

            }

        return browsers;
    }

    private bool Validated()
    {
        // The browser selection itself is not checked; only the three text fields must be
        // non-empty.
        return !string.IsNullOrEmpty(application.Text) &&
            !string.IsNullOrEmpty(oktaURL.Text) &&
            !string.IsNullOrEmpty(redirectURL.Text);
    }

    private void WriteSettings(OktaLaunchSettings launchSettings)
    {
        try
        {
            var json = JsonConvert.SerializeObject(launchSettings);
            // Overwrites any existing settings file with the new JSON.
            File.WriteAllText("settings.json", json);

            Growl.Success(new GrowlInfo
            {
                Message = "Successfully saved settings",
                ShowDateTime = false
            });
        }
        catch (Exception e)
        {
            Growl.Error(new GrowlInfo
            {
                Message = e.Message,
                ShowDateTime = false
            });
        }
    }
}
