/*
 * Creates and removes Windows .lnk shortcuts by driving the WScript.Shell COM object through
 * late-bound reflection, with no interop types. Create sets the target, working directory,
 * description and icon by property name, then saves. It releases both COM objects in a finally
 * block, even when a step throws. DeleteAll removes the desktop and Start Menu shortcuts and the
 * Start Menu folder, ignoring every error.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace GalriRel.Installer.Services;

public static class ShortcutService
{
    /// <summary>
    /// These paths are recomputed on each access from the current user's special folders.
    /// </summary>
    public static string DesktopShortcutPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GalriRel.lnk");
    public static string StartMenuDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Cytador");
    public static string StartMenuShortcutPath => Path.Combine(StartMenuDirectory, "GalriRel.lnk");

    public static void Create(string shortcutPath, string targetPath, string description)
    {
        // The parent folder is created first so that the Start Menu subfolder exists on first use.
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host is unavailable.");
        var shell = Activator.CreateInstance(type) ?? throw new InvalidOperationException("Unable to create Windows shortcut service.");
        object? shortcut = null;
        try
        {
            // CreateShortcut returns a shortcut object for the given path, and nothing is written
            // to disk until Save is invoked.
            shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, [shortcutPath]) ?? throw new InvalidOperationException("Unable to create the shortcut.");
            var shortcutType = shortcut.GetType();
            shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, [targetPath]);
            shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, [Path.GetDirectoryName(targetPath)!]);
            shortcutType.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, [description]);
            // The "path,0" form selects the first icon resource inside the target file.
            shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, [$"{targetPath},0"]);
            shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
        }
        finally
        {
            // FinalReleaseComObject drops the runtime wrapper's reference count to zero, releasing
            // each COM object at once rather than at garbage collection.
            if (shortcut is not null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
            if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }

    public static void DeleteAll()
    {
        TryDelete(DesktopShortcutPath);
        TryDelete(StartMenuShortcutPath);
        // The folder is removed only when empty, so entries placed there by anything else survive.
        try { if (Directory.Exists(StartMenuDirectory) && !Directory.EnumerateFileSystemEntries(StartMenuDirectory).Any()) Directory.Delete(StartMenuDirectory); } catch { }
    }

    /// <summary>
    /// Failures are swallowed so one locked or missing file does not stop the remaining deletions.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
}
