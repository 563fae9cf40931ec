/*
 * Carries one progress report; both byte counts default to null when omitted.
 */
namespace GalriRel.Installer.Models;

public sealed record InstallerProgress(
    InstallerStage Stage,
    string Message,
    double Percentage,
    long? BytesReceived = null,
    long? TotalBytes = null
);
