/*
 * Plain data shapes for the installer: a signed update manifest with its package details, a list
 * of per-file hashes, a list of installed file paths and an install receipt, all with defaults so
 * that absent JSON fields deserialize to known values.
 */
namespace GalriRel.Installer.Models;

public sealed class UpdateManifest
{
    /// <summary>
    /// InstallerUpdateClient.ValidateManifest accepts only schema 1 and a product of exactly
    /// "GalriRel", compared ordinally.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string Product { get; set; } = "GalriRel";
    /// <summary>
    /// JSON property names are matched case-insensitively, but this value is compared ordinally, so
    /// "Stable" is rejected and only "stable" passes.
    /// </summary>
    public string Channel { get; set; } = "stable";
    /// <summary>
    /// This must parse as System.Version; for example, "2.4.1" passes and "2.4-beta" does not. It
    /// also names the cached file, as in GalriRel-2.4.1.zip.
    /// </summary>
    public string Version { get; set; } = string.Empty;
    public string DisplayVersion { get; set; } = string.Empty;
    public string MinimumSupportedVersion { get; set; } = string.Empty;
    public DateTimeOffset PublishedUtc { get; set; }
    public bool Mandatory { get; set; }
    public string ReleaseNotes { get; set; } = string.Empty;
    /// <summary>
    /// If the JSON omits "package", this stays an empty instance whose blank Url fails validation;
    /// an explicit null is caught by the null check there.
    /// </summary>
    public UpdatePackageInfo Package { get; set; } = new();
}

public sealed class UpdatePackageInfo
{
    public string Url { get; set; } = string.Empty;
    /// <summary>
    /// Validation requires this to be greater than zero, and the download then uses it as the exact
    /// expected length and as the progress denominator.
    /// </summary>
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

public sealed class IntegrityManifest
{
    public int SchemaVersion { get; set; } = 1;
    public string Product { get; set; } = "GalriRel";
    public string Version { get; set; } = string.Empty;
    public DateTimeOffset GeneratedUtc { get; set; }
    public List<IntegrityFile> Files { get; set; } = [];
}

public sealed class IntegrityFile
{
    public string Path { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

public sealed class InstalledFilesIndex
{
    public int SchemaVersion { get; set; } = 1;
    public string Product { get; set; } = "GalriRel";
    public string Version { get; set; } = string.Empty;
    public DateTimeOffset InstalledUtc { get; set; }
    public List<string> Files { get; set; } = [];
}

public sealed class InstallationReceipt
{
    public int SchemaVersion { get; set; } = 1;
    public string Product { get; set; } = "GalriRel";
    public string Version { get; set; } = string.Empty;
    public string InstallDirectory { get; set; } = string.Empty;
    public string InstallerPath { get; set; } = string.Empty;
    public DateTimeOffset InstalledUtc { get; set; }
}
