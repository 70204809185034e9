/*
 * Reads and writes configuration values under one fixed key in the 32-bit view of
 * HKEY_LOCAL_MACHINE. Every property and Read method opens the key anew, so each access sees the
 * current registry contents, and nothing is cached. A missing, blank or unreadable value falls
 * back to a default, and errors are logged rather than thrown. SaveSettings creates the key if
 * needed and writes five of the values back.
 */
using GateKeeper.Common;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GateKeeper.OktaCommon.Windows
{
    public static class RegistryAccess
    {
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; the Registry32 view is used for reads and writes alike,
        /// so both always address the same key.
        /// </summary>
        private const string RegistryPath = @"SOFTWARE\Example Vendor\GateKeeper Okta Access\Config";

        static string ReadValue(string name, string defaultValue = "")
        {
            try
            {
                using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var key = localMachine.OpenSubKey(RegistryPath, false))
                {
                    // A missing key gives a null key and so a null value; a non-string value such
                    // as a DWORD also becomes null through the cast.
                    var value = key?.GetValue(name) as string;
                    // Whitespace-only text counts as unset, so AutoLaunch stored as "  " yields
                    // "false".
                    return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
                }
            }
            catch (Exception ex)
            {
                // Any exception, for example denied access, is logged and swallowed so callers
                // only ever receive a string.
                LogHelper.Error(ex, "Error reading " + name);
                return defaultValue;
            }
        }

        /// <summary>
        /// Case-insensitive match on "true" only: "TRUE" is true, while "1" or "yes" is false.
        /// </summary>
        public static bool OktaAutoLaunch => ReadValue("AutoLaunch", "false").ToLower() == "true";
        public static bool OktaCloseBrowserAndClearCookies => ReadValue("CloseBrowserAndClearCookies", "true").ToLower() == "true";
        public static bool OktaIgnoreUser => ReadValue("IgnoreUser", "false").ToLower() == "true";
        public static bool OktaSetCookiePolicy => ReadValue("SetCookiePolicy", "false").ToLower() == "true";
        /// <summary>
        /// Returned as text; no parsing or range check happens here.
        /// </summary>
        public static string OktaAutoLaunchDelay => ReadValue("AutoLaunchDelay", "2");

        public static string ReadOktaUrl() => ReadValue("OktaUrl");
        public static string ReadRedirectUrl() => ReadValue("RedirectUrl");
        public static string ReadBrowser() => ReadValue("Browser");
        public static bool DebugLog => ReadValue("DebugLog", "false").ToLower() == "true";
        public static string ReadBrowserExecutable() => ReadValue("BrowserExecutable");
        public static List<string> ReadMfaPreferenceOrder()
        {
            try
            {
                using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var key = localMachine.OpenSubKey(RegistryPath, false))
                {
                    var raw = key?.GetValue("MfaPreferenceOrder") as string;
                    // Empty entries are removed before trimming, so "Push; SMS,,Totp" gives Push,
                    // SMS, Totp, but "a, ,b" keeps an empty middle entry.
                    return string.IsNullOrWhiteSpace(raw) ? new List<string>() : raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "Error reading Scopes");
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns false instead of throwing, for example when the process lacks write rights to
        /// HKEY_LOCAL_MACHINE.
        /// </summary>
        public static bool SaveSettings(OktaLaunchSettings launchSettings)
        {
            try
            {
                using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var key = localMachine.CreateSubKey(RegistryPath, true))
                {
                    key.SetValue("Browser", launchSettings.Browser);
                    key.SetValue("BrowserExecutable", launchSettings.BrowserExecutable);
                    key.SetValue("OktaUrl", launchSettings.OktaURL);
                    key.SetValue("RedirectUrl", launchSettings.RedirectURL);
                    // Joined with commas to match the split in ReadMfaPreferenceOrder; a null list
                    // or value throws here, leaving earlier values already written.
                    key.SetValue("MfaPreferenceOrder", string.Join(",", launchSettings.MfaPrefrenceOrder));
                }
                LogHelper.Info("Successfully saved settings");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "Error saving settings");
                return false;
            }
        }
    }
}
