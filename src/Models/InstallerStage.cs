/*
 * Names each stage that an InstallerProgress report can tag its message with.
 */
namespace GalriRel.Installer.Models;

public enum InstallerStage
{
    Preparing,
    CheckingLatestVersion,
    Downloading,
    Verifying,
    InstallingDotNet,
    InstallingWebView2,
    Installing,
    Registering,
    Finishing,
    Uninstalling
}
