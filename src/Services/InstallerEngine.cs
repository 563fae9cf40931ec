/*
 * Installs, updates and uninstalls the browser for the current user under LocalApplicationData.
 * InstallLatestAsync runs a fixed sequence: it refuses while the browser runs, copies the running
 * setup into the maintenance directory, checks free space, fetches the manifest, refuses a
 * downgrade, then downloads and hash-checks the package and ensures the runtimes. It then extracts
 * into a per-run transaction folder, verifies the signed integrity manifest, and swaps the install
 * directory with a backup that is restored if any later step throws. NormalizeRelativePath and
 * ResolveInsideRoot are used during extraction, verification and copying so that archive and
 * manifest paths stay under their root. UninstallAsync removes registration, shortcuts, files,
 * optional user data and the receipt, but leaves the running maintenance copy in place.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text.Json;
using GalriRel.Installer.Models;

namespace GalriRel.Installer.Services;

/// <summary>
/// Owns one update client, released by Dispose; the static path properties need no instance.
/// </summary>
public sealed class InstallerEngine : IDisposable
{
    private readonly InstallerUpdateClient _updates = new();
    /// <summary>
    /// Case-insensitive property matching accepts manifests with any property-name casing, and
    /// indented output keeps the written index and receipt readable.
    /// </summary>
    private readonly JsonSerializerOptions _json = new()
        { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>
    /// InstallLatestAsync moves this whole directory aside and deletes it after a successful
    /// install, so anything in it besides the listed package files does not survive an update.
    /// </summary>
    public static string InstallDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Cytador", "GalriRel");

    /// <summary>
    /// Holds the setup copy, download cache, receipt and transaction folders apart from
    /// InstallDirectory, so replacing or deleting the install leaves them intact.
    /// </summary>
    public static string MaintenanceDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Cytador", "GalriRel Installer");

    public static string CacheDirectory { get; } = Path.Combine(MaintenanceDirectory, "cache");
    public static string MaintenanceExecutable { get; } = Path.Combine(MaintenanceDirectory, "GalriRelSetup.exe");
    public static string ReceiptPath { get; } = Path.Combine(MaintenanceDirectory, "installation.json");
    public static string BrowserExecutable { get; } = Path.Combine(InstallDirectory, "GalriRel.exe");
    /// <summary>
    /// Removed only when UninstallAsync is called with removeUserData set to true.
    /// </summary>
    public static string UserDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cytador", "GalriRel");

    /// <summary>
    /// Both limits are shared by ExtractSafely and VerifyPayloadAsync: 20,000 entries, and 2 GiB (2
    /// × 1024³ = 2,147,483,648 bytes) of declared uncompressed size.
    /// </summary>
    private const int MaxFileCount = 20_000;
    private const long MaxExtractedBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// A missing executable means not installed, with an empty version. An unreadable or absent
    /// version resource gives "Unknown", which fails Version.TryParse, so InstallLatestAsync then
    /// skips its downgrade check.
    /// </summary>
    public InstalledProductInfo GetInstalledInfo()
    {
        if (!File.Exists(BrowserExecutable))
            return new InstalledProductInfo(false, string.Empty, BrowserExecutable);
        try
        {
            var info = FileVersionInfo.GetVersionInfo(BrowserExecutable);
            return new InstalledProductInfo(true, info.FileVersion ?? "Unknown", BrowserExecutable);
        }
        catch
        {
            return new InstalledProductInfo(true, "Unknown", BrowserExecutable);
        }
    }

    public Task<UpdateManifest> GetLatestManifestAsync(CancellationToken token) =>
        _updates.GetStableManifestAsync(token);

    public async Task<UpdateManifest> InstallLatestAsync(InstallerOptions options,
        IProgress<InstallerProgress> progress, CancellationToken cancellationToken)
    {
        InstallerLog.Write("Install started.");
        // Runs before anything is copied or downloaded, so a running browser, whose files would be
        // locked, stops the install with no side effects.
        EnsureBrowserClosed();
        progress.Report(new InstallerProgress(InstallerStage.Preparing, InstallerLocalization.T("StagePreparing"), 3));
        // ApplyIntegration registers MaintenanceExecutable, so the copy must exist at that fixed
        // path before registration, whatever location setup was launched from.
        StageMaintenanceCopy();
        EnsureDiskSpace();
        progress.Report(new InstallerProgress(InstallerStage.CheckingLatestVersion,
            InstallerLocalization.T("StageChecking"), 8));
        var manifest = await _updates.GetStableManifestAsync(cancellationToken);
        var installed = GetInstalledInfo();
        // With 2.1.0 installed and 2.0.5 offered, 2.1.0 > 2.0.5 and the install stops. If either
        // version string fails to parse, the check is skipped and installation continues.
        if (installed.IsInstalled && Version.TryParse(installed.Version, out var installedVersion)
            && Version.TryParse(manifest.Version, out var incomingVersion)
            && installedVersion > incomingVersion)
            throw new InvalidOperationException(
                $"A newer GalriRel version ({installedVersion}) is already installed. The Stable repository currently offers {incomingVersion}.");
        var package = await _updates.DownloadPackageAsync(manifest, CacheDirectory, progress, cancellationToken);
        progress.Report(new InstallerProgress(InstallerStage.Verifying, InstallerLocalization.T("StageHash"), 48));
        var hash = await InstallerTrust.ComputeSha256Async(package, cancellationToken);
        // The hex digests are compared ignoring case. The check runs before any runtime install or
        // extraction, so a mismatched package changes nothing on disk except the cache.
        if (!string.Equals(hash, manifest.Package.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new SecurityException("The GalriRel package hash is invalid.");
        // Auto-install prerequisites: .NET runtime + WebView2 Runtime.
        await DotNetRuntimeService.EnsureInstalledAsync(CacheDirectory, progress, cancellationToken);
        await WebView2RuntimeService.EnsureInstalledAsync(CacheDirectory, progress, cancellationToken);
        progress.Report(new InstallerProgress(InstallerStage.Installing, InstallerLocalization.T("StageInstalling"), 62));
        // The GUID in "N" format is 32 hex digits without hyphens, so each run gets its own
        // folder, with "payload" for the extracted files and "previous" for the old install.
        var transaction = Path.Combine(MaintenanceDirectory, "transactions", Guid.NewGuid().ToString("N"));
        var staging = Path.Combine(transaction, "payload");
        var backup = Path.Combine(transaction, "previous");
        Directory.CreateDirectory(staging);
        try
        {
            ExtractSafely(package, staging);
            var integrity = await VerifyPayloadAsync(staging, manifest.Version, cancellationToken);
            // Directory.Move needs a target that does not exist yet; the fresh GUID guarantees
            // that, and the transaction folder already exists because staging was created inside
            // it.
            if (Directory.Exists(InstallDirectory))
                Directory.Move(InstallDirectory, backup);
            try
            {
                Directory.CreateDirectory(InstallDirectory);
                // Only files listed in the signed manifest are copied, so the manifest and its
                // signature are not installed. Each path is normalized and resolved again under
                // both roots.
                foreach (var file in integrity.Files)
                {
                    var relative = NormalizeRelativePath(file.Path);
                    var sourcePath = ResolveInsideRoot(staging, relative);
                    var targetPath = ResolveInsideRoot(InstallDirectory, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                    File.Copy(sourcePath, targetPath, true);
                }
                WriteInstalledIndex(integrity);
                if (!File.Exists(BrowserExecutable))
                    throw new InvalidDataException("GalriRel.exe is absent after installation.");
                // Versions are compared as Version values, so "01.2.3" matches "1.2.3". A mismatch
                // throws inside the try, which restores the backup.
                ValidateInstalledBinary(manifest.Version);
                progress.Report(new InstallerProgress(InstallerStage.Registering,
                    InstallerLocalization.T("StageRegistering"), 88));
                // The registered size is the sum of the manifest's SizeBytes; for example, files
                // of 100 and 250 bytes register 350.
                ApplyIntegration(options, manifest.Version, integrity.Files.Sum(f => f.SizeBytes));
                WriteReceipt(manifest.Version);
                // The backup is dropped only after the receipt is written and the version check
                // passes. Any throw before this point restores the backup, and a failed delete here
                // keeps the new install.
                TryDeleteDirectory(backup);
            }
            catch
            {
                // The partial new install is removed best-effort. If moving the backup back then
                // throws, the backup stays in the transaction folder, and the finally block keeps
                // that folder.
                try { if (Directory.Exists(InstallDirectory)) Directory.Delete(InstallDirectory, true); }
                catch { }
                if (Directory.Exists(backup)) Directory.Move(backup, InstallDirectory);
                throw;
            }
        }
        finally
        {
            // The transaction is kept while it still holds a backup, so a failed restore loses no
            // install.
            if (!Directory.Exists(backup)) TryDeleteDirectory(transaction);
        }
        // Reached only when the inner block completed, after the backup was deleted or kept by a
        // failed delete.
        progress.Report(new InstallerProgress(InstallerStage.Finishing, InstallerLocalization.T("StageReady"), 100));
        InstallerLog.Write("Install completed: " + manifest.Version);
        return manifest;
    }

    /// <summary>
    /// Removes registration and shortcuts first and files second, with progress reported at 20, 55,
    /// optionally 78, and 100.
    /// </summary>
    public async Task UninstallAsync(bool removeUserData, IProgress<InstallerProgress> progress,
        CancellationToken cancellationToken)
    {
        InstallerLog.Write("Uninstall started.");
        EnsureBrowserClosed();
        progress.Report(new InstallerProgress(InstallerStage.Uninstalling,
            InstallerLocalization.T("StageRemoveIntegration"), 20));
        InstallerRegistry.Unregister();
        ShortcutService.DeleteAll();
        // A cancellation during this 250 ms pause throws after registration and shortcuts are
        // already gone but before any file is deleted.
        await Task.Delay(250, cancellationToken);
        progress.Report(new InstallerProgress(InstallerStage.Uninstalling,
            InstallerLocalization.T("StageRemoveFiles"), 55));
        // Delete failures are swallowed, so completion is reported even if locked files remain.
        TryDeleteDirectory(InstallDirectory);
        if (removeUserData)
        {
            progress.Report(new InstallerProgress(InstallerStage.Uninstalling,
                InstallerLocalization.T("StageRemoveData"), 78));
            TryDeleteDirectory(UserDataDirectory);
        }
        // Keep this installer under %LocalAppData%\Cytador\GalriRel Installer and remove
        // only the browser installation receipt. The running uninstaller must
        // remain alive to show completion.
        try { if (File.Exists(ReceiptPath)) File.Delete(ReceiptPath); } catch { }
        progress.Report(new InstallerProgress(InstallerStage.Uninstalling,
            InstallerLocalization.T("StageUninstallDone"), 100));
        InstallerLog.Write("Uninstall completed.");
    }

    public void LaunchBrowser()
    {
        // Shell execute starts the browser as an independent process; a missing executable throws
        // before any start is attempted.
        if (!File.Exists(BrowserExecutable)) throw new FileNotFoundException("GalriRel.exe is missing.", BrowserExecutable);
        Process.Start(new ProcessStartInfo(BrowserExecutable) { UseShellExecute = true });
    }

    private static void StageMaintenanceCopy()
    {
        Directory.CreateDirectory(MaintenanceDirectory);
        var current = Environment.ProcessPath ?? throw new InvalidOperationException("Installer executable path is unavailable.");
        // Full paths are compared ignoring case, so when setup already runs from the maintenance
        // copy it is not copied onto itself.
        if (!string.Equals(Path.GetFullPath(current), Path.GetFullPath(MaintenanceExecutable), StringComparison.OrdinalIgnoreCase))
            File.Copy(current, MaintenanceExecutable, true);
    }

    /// <summary>
    /// Shortcuts that are unchecked in options are deleted, so reinstalling with different choices
    /// removes a shortcut made by an earlier install.
    /// </summary>
    private void ApplyIntegration(InstallerOptions options, string version, long size)
    {
        InstallerRegistry.Register(BrowserExecutable, MaintenanceExecutable, version, size);
        if (options.CreateDesktopShortcut)
            ShortcutService.Create(ShortcutService.DesktopShortcutPath, BrowserExecutable, "GalriRel — Private by Default");
        else
            TryDeleteFile(ShortcutService.DesktopShortcutPath);
        if (options.CreateStartMenuShortcut)
            ShortcutService.Create(ShortcutService.StartMenuShortcutPath, BrowserExecutable, "GalriRel — Private by Default");
        else
            TryDeleteFile(ShortcutService.StartMenuShortcutPath);
    }

    private static void EnsureBrowserClosed()
    {
        // Matches processes by name without the ".exe" suffix. Every handle is disposed in the
        // finally block, even when the check throws.
        var running = Process.GetProcessesByName("GalriRel");
        try
        {
            if (running.Any(p => !p.HasExited))
                throw new InvalidOperationException("GalriRel is open. Close it, then try again.");
        }
        finally { foreach (var process in running) process.Dispose(); }
    }

    private static void EnsureDiskSpace()
    {
        // The "C:\" fallback applies only when no root can be taken from the path. The limit is
        // 1024³ = 1,073,741,824 bytes free on that drive.
        var root = Path.GetPathRoot(InstallDirectory) ?? "C:\\";
        var drive = new DriveInfo(root);
        if (drive.AvailableFreeSpace < 1024L * 1024 * 1024)
            throw new IOException("At least 1 GB of free disk space is required.");
    }

    private async Task<IntegrityManifest> VerifyPayloadAsync(string staging,
        string expectedVersion, CancellationToken token)
    {
        var integrityPath = Path.Combine(staging, "integrity.json");
        var signaturePath = Path.Combine(staging, "integrity.json.sig");
        if (!File.Exists(integrityPath) || !File.Exists(signaturePath))
            throw new SecurityException("The package has no signed internal integrity manifest.");
        var integrityBytes = await File.ReadAllBytesAsync(integrityPath, token);
        var signature = await File.ReadAllBytesAsync(signaturePath, token);
        // The signature is checked over the raw bytes before any JSON parsing, so only signed
        // content is ever deserialized.
        if (!InstallerTrust.VerifyDetachedSignature(integrityBytes, signature))
            throw new SecurityException("Invalid internal package signature.");
        var integrity = JsonSerializer.Deserialize<IntegrityManifest>(integrityBytes, _json)
            ?? throw new InvalidDataException("Unreadable internal integrity manifest.");
        // The manifest must have schema 1, the exact product name, the requested version (ignoring
        // case), and between 1 and 20,000 files.
        if (integrity.SchemaVersion != 1 || !string.Equals(integrity.Product, "GalriRel", StringComparison.Ordinal)
            || !string.Equals(integrity.Version, expectedVersion, StringComparison.OrdinalIgnoreCase)
            || integrity.Files.Count == 0 || integrity.Files.Count > MaxFileCount)
            throw new SecurityException("The internal package doesn't match the requested GalriRel version.");
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in integrity.Files)
        {
            var relative = NormalizeRelativePath(item.Path);
            // Add returns false on a repeated path ignoring case, for example "a/B.dll" after
            // "A/b.dll", which rejects the manifest; negative sizes and malformed digests are also
            // rejected.
            if (!expected.Add(relative) || !InstallerTrust.IsValidSha256(item.Sha256) || item.SizeBytes < 0)
                throw new InvalidDataException("Invalid internal file entry: " + relative);
            var path = ResolveInsideRoot(staging, relative);
            // The size is compared before hashing, so a file of the wrong length fails without
            // being read.
            if (!File.Exists(path) || new FileInfo(path).Length != item.SizeBytes)
                throw new SecurityException("Missing or invalid package file: " + relative);
            if (!string.Equals(await InstallerTrust.ComputeSha256Async(path, token), item.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("Invalid package file hash: " + relative);
        }
        // This is the reverse of the loop above: every extracted file other than the manifest and
        // its signature must be listed, so any extra file fails SetEquals.
        var actual = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories)
            .Select(p => NormalizeRelativePath(Path.GetRelativePath(staging, p)))
            .Where(p => !p.Equals("integrity.json", StringComparison.OrdinalIgnoreCase)
                && !p.Equals("integrity.json.sig", StringComparison.OrdinalIgnoreCase))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!actual.SetEquals(expected))
            throw new SecurityException("The package contains unsigned or missing files.");
        // Case-insensitive, and it matches only a top-level GalriRel.exe.
        if (!expected.Contains("GalriRel.exe"))
            throw new InvalidDataException("GalriRel.exe is absent from the signed package.");
        return integrity;
    }

    private static void ExtractSafely(string package, string staging)
    {
        // Rejects an archive with 0 or more than 20,000 entries before anything is written.
        using var archive = ZipFile.OpenRead(package);
        if (archive.Entries.Count == 0 || archive.Entries.Count > MaxFileCount)
            throw new InvalidDataException("Invalid package file count.");
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            // The total is a running sum of declared uncompressed lengths, checked per entry; for
            // example, two 1.5 GiB entries exceed 2 GiB at the second, before it is written.
            total += entry.Length;
            if (total > MaxExtractedBytes) throw new InvalidDataException("Package expands beyond the allowed size.");
            // Rejects ".." and "." segments and rooted names before any destination is built.
            var relative = NormalizeRelativePath(entry.FullName);
            if (string.IsNullOrWhiteSpace(relative)) continue;
            var destination = ResolveInsideRoot(staging, relative);
            // Directory entries are recognized by a trailing separator in the raw name;
            // normalization leaves a trailing slash in place.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(destination);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var input = entry.Open();
            // CreateNew throws if the file already exists, so two entries that resolve to one
            // file, such as names differing only in case, fail extraction instead of overwriting.
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            input.CopyTo(output);
        }
    }

    private void WriteInstalledIndex(IntegrityManifest integrity)
    {
        // Lists the normalized manifest paths sorted ignoring case, together with the version and
        // the current UTC time.
        var index = new InstalledFilesIndex
        {
            Version = integrity.Version,
            InstalledUtc = DateTimeOffset.UtcNow,
            Files = integrity.Files.Select(f => NormalizeRelativePath(f.Path))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList()
        };
        // Written into the install directory after the copy loop, so it is replaced together with
        // the files on the next install.
        File.WriteAllText(Path.Combine(InstallDirectory, ".peltavia-install-files.json"), JsonSerializer.Serialize(index, _json));
    }

    private void WriteReceipt(string version)
    {
        Directory.CreateDirectory(MaintenanceDirectory);
        // Records the version, time and both paths; UninstallAsync deletes only this file from the
        // maintenance directory.
        var receipt = new InstallationReceipt
        {
            Version = version,
            InstalledUtc = DateTimeOffset.UtcNow,
            InstallDirectory = InstallDirectory,
            InstallerPath = MaintenanceExecutable
        };
        File.WriteAllText(ReceiptPath, JsonSerializer.Serialize(receipt, _json));
    }

    private static void ValidateInstalledBinary(string expectedVersion)
    {
        var actual = FileVersionInfo.GetVersionInfo(BrowserExecutable).FileVersion ?? string.Empty;
        // An unparseable file version (an absent one becomes an empty string) or an unparseable
        // expected version also throws.
        if (!Version.TryParse(actual, out var actualVersion) || !Version.TryParse(expectedVersion, out var expected)
            || actualVersion != expected)
            throw new InvalidOperationException($"Installed GalriRel version mismatch: {actual} (expected {expectedVersion}).");
    }

    private static string NormalizeRelativePath(string value)
    {
        // Backslashes become slashes and leading slashes are removed, so "\bin\a.dll" becomes
        // "bin/a.dll". Blank results, rooted paths such as "C:/x", and any "." or ".." segment
        // throw.
        var normalized = value.Replace('\\', '/').TrimStart('/');
        if (string.IsNullOrWhiteSpace(normalized) || Path.IsPathRooted(normalized)
            || normalized.Split('/').Any(p => p == ".." || p == "."))
            throw new InvalidDataException("Unsafe path in package: " + value);
        return normalized;
    }

    private static string ResolveInsideRoot(string root, string relative)
    {
        // The prefix ends in exactly one separator, so a sibling such as "payload2" cannot pass
        // the prefix test for "payload". GetFullPath collapses segments before the comparison.
        var rootPrefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var resolved = Path.GetFullPath(Path.Combine(rootPrefix, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!resolved.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            throw new SecurityException("Package path escapes staging directory.");
        return resolved;
    }

    private static void TryDeleteDirectory(string path)
    {
        // Best-effort: every exception is swallowed, so callers cannot tell whether the directory
        // was removed.
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch { }
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>Deletes the maintenance directory after a short delay.</summary>
    public static void ScheduleMaintenanceCleanup()
    {
        try
        {
            // The detached cmd waits about two seconds without a window, then removes the folder
            // recursively and quietly, giving the running setup time to exit first; any start
            // failure is swallowed.
            var cmd = "/d /c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + MaintenanceDirectory + "\"";
            Process.Start(new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false });
        }
        catch { }
    }

    /// <summary>
    /// Releases only the update client; the engine holds no other disposable state.
    /// </summary>
    public void Dispose() => _updates.Dispose();
}
