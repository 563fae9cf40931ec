/*
 * Records whether a product is installed, with optional version and executable path.
 */
namespace GalriRel.Installer.Models;

public sealed record InstalledProductInfo(
    bool IsInstalled,
    string? Version,
    string? ExecutablePath
);
