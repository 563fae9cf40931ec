/*
 * Holds four boolean install choices as an immutable record with value equality.
 */
namespace GalriRel.Installer.Models;

public sealed record InstallerOptions(
    bool CreateDesktopShortcut,
    bool CreateStartMenuShortcut,
    bool RequestDefaultBrowser,
    bool LaunchAfterInstall);
