/*
 * Registers this browser with Windows as a handler for http and https links, for the current user
 * only: a ProgID under HKCU\Software\Classes whose open command passes the link as "%1", a
 * StartMenuInternet entry with its Capabilities, and the RegisteredApplications value that points
 * Windows at those capabilities. Windows lets only the user pick the default, so after
 * registering the app opens the default-apps page in Settings.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace QualeVia.App;

/// <summary>默认浏览器注册。</summary>
public static class DefaultBrowserService
{
    private const string AppName = "QualeVia";
    private const string ProgId = "QualeViaHTML";
    private const string DisplayName = "卓阅浏览器";
    private const string ClassesKey = @"Software\Classes\" + ProgId;
    private const string ClientKey = @"Software\Clients\StartMenuInternet\" + AppName;
    private const string CapabilitiesKey = ClientKey + @"\Capabilities";
    private const string RegisteredApplicationsKey = @"Software\RegisteredApplications";
    private static readonly string[] Schemes = ["http", "https"];

    private const int ShellChangeAssociations = 0x08000000; // SHCNE_ASSOCCHANGED
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    /// <summary>The running program, as Windows should start it.</summary>
    private static string ExecutablePath => Environment.ProcessPath
        ?? throw new InvalidOperationException("The program's path is unknown.");

    /// <summary>Writes the registration; false when the registry refuses it.</summary>
    public static bool Register()
    {
        try
        {
            var exe = ExecutablePath;
            var command = $"\"{exe}\" \"%1\"";
            var icon = $"\"{exe}\",0";
            using (var progId = Registry.CurrentUser.CreateSubKey(ClassesKey))
            {
                progId.SetValue(string.Empty, DisplayName + " HTML 文档");
                using var iconKey = progId.CreateSubKey("DefaultIcon");
                iconKey.SetValue(string.Empty, icon);
                using var commandKey = progId.CreateSubKey(@"shell\open\command");
                commandKey.SetValue(string.Empty, command);
            }
            using (var client = Registry.CurrentUser.CreateSubKey(ClientKey))
            {
                client.SetValue(string.Empty, DisplayName);
                using var iconKey = client.CreateSubKey("DefaultIcon");
                iconKey.SetValue(string.Empty, icon);
                using var commandKey = client.CreateSubKey(@"shell\open\command");
                commandKey.SetValue(string.Empty, $"\"{exe}\"");
            }
            using (var capabilities = Registry.CurrentUser.CreateSubKey(CapabilitiesKey))
            {
                capabilities.SetValue("ApplicationName", DisplayName);
                capabilities.SetValue("ApplicationDescription", DisplayName);
                capabilities.SetValue("ApplicationIcon", icon);
                using var urls = capabilities.CreateSubKey("URLAssociations");
                foreach (var scheme in Schemes) urls.SetValue(scheme, ProgId);
            }
            using (var registered = Registry.CurrentUser.CreateSubKey(RegisteredApplicationsKey))
                registered.SetValue(AppName, CapabilitiesKey);
            SHChangeNotify(ShellChangeAssociations, 0, 0, 0);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Removes everything Register wrote; the user's chosen default is left to Windows.</summary>
    public static bool Unregister()
    {
        try
        {
            using (var registered = Registry.CurrentUser.OpenSubKey(RegisteredApplicationsKey, writable: true))
                registered?.DeleteValue(AppName, throwOnMissingValue: false);
            Registry.CurrentUser.DeleteSubKeyTree(ClientKey, throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(ClassesKey, throwOnMissingSubKey: false);
            SHChangeNotify(ShellChangeAssociations, 0, 0, 0);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>True when Windows lists this browser and its link handler is in place.</summary>
    public static bool IsRegistered()
    {
        try
        {
            using var registered = Registry.CurrentUser.OpenSubKey(RegisteredApplicationsKey);
            using var command = Registry.CurrentUser.OpenSubKey(ClassesKey + @"\shell\open\command");
            return registered?.GetValue(AppName) is string && command?.GetValue(string.Empty) is string;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Opens the Settings page where the user picks the default browser.</summary>
    public static void OpenDefaultAppsSettings()
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = "ms-settings:defaultapps", UseShellExecute = true });
        }
        catch (Exception)
        {
            // Without the Settings app there is nothing to open; registration already succeeded.
        }
    }
}
