/*
 * Writes and removes the per-user Windows registration that lets the shell treat the installed
 * browser as a handler for HTML files and http/https links, list it under default apps, launch it
 * by name and show it in the installed programs list. Everything lives under HKEY_CURRENT_USER, so
 * no elevation is needed. Register and Unregister touch the same set of keys, and each finishes by
 * telling the shell that associations changed. OpenDefaultAppsSettings only opens the Settings
 * page where the user picks the default.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace GalriRel.Installer.Services;

public static class InstallerRegistry
{
    /// <summary>
    /// This must match the Software\Classes\GalriRelHTML key name written in Register, because the
    /// URL and file associations point at this ProgID.
    /// </summary>
    private const string ProgramId = "GalriRelHTML";
    private const string CapabilitiesPath = @"Software\Cytador\GalriRel\Capabilities";
    private const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GalriRel";

    public static void Register(string executable, string installerExecutable, string version, long estimatedSizeBytes)
    {
        var installDirectory = Path.GetDirectoryName(executable) ?? AppContext.BaseDirectory;
        using (var progIdKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\GalriRelHTML"))
        {
            progIdKey?.SetValue(string.Empty, "GalriRel HTML Document");
            progIdKey?.SetValue("FriendlyTypeName", "GalriRel HTML Document");
        }
        using (var iconKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\GalriRelHTML\DefaultIcon"))
            iconKey?.SetValue(string.Empty, $"\"{executable}\",0");
        // The %1 placeholder receives the opened file path or URL, and quoting both parts keeps
        // paths with spaces intact.
        using (var commandKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\GalriRelHTML\shell\open\command"))
            commandKey?.SetValue(string.Empty, $"\"{executable}\" \"%1\"");

        using (var capabilities = Registry.CurrentUser.CreateSubKey(CapabilitiesPath))
        {
            capabilities?.SetValue("ApplicationName", "GalriRel");
            capabilities?.SetValue("ApplicationDescription", "GalriRel — Private by Default");
            capabilities?.SetValue("ApplicationIcon", $"{executable},0");
        }
        using (var url = Registry.CurrentUser.CreateSubKey($@"{CapabilitiesPath}\UrlAssociations"))
        {
            url?.SetValue("http", ProgramId);
            url?.SetValue("https", ProgramId);
        }
        using (var file = Registry.CurrentUser.CreateSubKey($@"{CapabilitiesPath}\FileAssociations"))
        {
            file?.SetValue(".htm", ProgramId);
            file?.SetValue(".html", ProgramId);
        }
        // The value name here is the registeredAppUser name used by OpenDefaultAppsSettings, and
        // its data points Windows at the Capabilities key.
        using (var registered = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
            registered?.SetValue("GalriRel", CapabilitiesPath);

        using (var appPath = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\GalriRel.exe"))
        {
            appPath?.SetValue(string.Empty, executable);
            appPath?.SetValue("Path", installDirectory);
        }

        using (var uninstall = Registry.CurrentUser.CreateSubKey(UninstallPath))
        {
            uninstall?.SetValue("DisplayName", "GalriRel");
            uninstall?.SetValue("DisplayVersion", version);
            uninstall?.SetValue("Publisher", "Cytador");
            uninstall?.SetValue("InstallLocation", installDirectory);
            uninstall?.SetValue("DisplayIcon", $"{executable},0");
            uninstall?.SetValue("UninstallString", $"\"{installerExecutable}\" --uninstall");
            uninstall?.SetValue("ModifyPath", $"\"{installerExecutable}\" --repair");
            uninstall?.SetValue("URLInfoAbout", "https://downloads.example/");
            // Windows reads EstimatedSize in KiB as a DWORD, so 250,000,000 bytes gives 244,140.
            // Anything under 1024 bytes, or negative, becomes 1, and huge values are capped at
            // int.MaxValue before the cast so the number cannot wrap.
            var kib = (int)Math.Clamp(estimatedSizeBytes / 1024, 1, int.MaxValue);
            uninstall?.SetValue("EstimatedSize", kib, RegistryValueKind.DWord);
            uninstall?.SetValue("NoRepair", 0, RegistryValueKind.DWord);
            uninstall?.SetValue("NoModify", 0, RegistryValueKind.DWord);
        }

        // This runs after every key is written so the shell re-reads the new ProgID and
        // associations.
        NativeMethods.NotifyAssociationsChanged();
    }

    public static void Unregister()
    {
        TryDeleteTree(@"Software\Classes\GalriRelHTML");
        TryDeleteTree(CapabilitiesPath);
        TryDeleteTree(@"Software\Microsoft\Windows\CurrentVersion\App Paths\GalriRel.exe");
        TryDeleteTree(UninstallPath);
        // Only the GalriRel value is removed, because RegisteredApplications is shared with other
        // programs. Passing false for throwOnMissingValue, together with the empty catch, makes a
        // repeated uninstall a no-op.
        try
        {
            using var registered = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true);
            registered?.DeleteValue("GalriRel", false);
        }
        catch { }
        NativeMethods.NotifyAssociationsChanged();
    }

    public static void OpenDefaultAppsSettings()
    {
        try
        {
            // This tries the page filtered to this app first. If starting it throws, the generic
            // default-apps page opens instead, and any exception from that fallback reaches the
            // caller.
            Process.Start(new ProcessStartInfo("ms-settings:defaultapps?registeredAppUser=GalriRel")
            {
                UseShellExecute = true
            });
        }
        catch
        {
            Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true });
        }
    }

    private static void TryDeleteTree(string path)
    {
        // Passing false for throwOnMissingSubKey, plus the catch, means a key that is already gone
        // or cannot be removed never stops Unregister from reaching the next key.
        try { Registry.CurrentUser.DeleteSubKeyTree(path, false); }
        catch { }
    }

    private static class NativeMethods
    {
        private const uint ShcneAssocChanged = 0x08000000;
        private const uint ShcnfIdList = 0;

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);

        public static void NotifyAssociationsChanged() =>
            SHChangeNotify(ShcneAssocChanged, ShcnfIdList, IntPtr.Zero, IntPtr.Zero);
    }
}
