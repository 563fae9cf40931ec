/*
 * Appends timestamped lines, plus any exception text, to a per-user installer log under local
 * application data. A lock serializes appends within this process. Every failure, from creating
 * the folder to writing the file, is swallowed so that setup continues.
 */
using System.IO;

namespace GalriRel.Installer.Services;

public static class InstallerLog
{
    private static readonly object Sync = new();

    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Cytador", "GalriRel Installer", "installer.log");

    public static void Write(string message, Exception? exception = null)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            var line = $"{DateTimeOffset.Now:O} {message}";
            if (exception is not null) line += Environment.NewLine + exception;
            lock (Sync) File.AppendAllText(LogPath, line + Environment.NewLine);
        }
        catch
        {
            // Logging must never block setup.
        }
    }
}
