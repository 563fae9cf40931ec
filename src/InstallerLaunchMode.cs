/*
 * Names the three ways an installer run can be launched.
 */
namespace GalriRel.Installer;

public enum InstallerLaunchMode
{
    Install,
    Repair,
    Uninstall
}
