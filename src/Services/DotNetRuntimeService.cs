/*
 * Makes sure a version 8 Windows Desktop runtime is present and installs it silently when it
 * isn't. IsInstalled looks for a major-version-8 folder under the shared runtime directory in
 * Program Files. EnsureInstalledAsync returns early if one is found. Otherwise it downloads the
 * setup into the cache directory, checks it with AuthenticodeService, runs it elevated, and then
 * checks IsInstalled again.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security;
using GalriRel.Installer.Models;

namespace GalriRel.Installer.Services;

public static class DotNetRuntimeService
{
    private static readonly Uri RuntimeUri = new("https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x64.exe");

    public static bool IsInstalled()
    {
        string runtimeRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", "Microsoft.WindowsDesktop.App");
        try
        {
            // A folder named 8.0.11 parses with Major 8 and matches. Names that don't parse as
            // versions are skipped.
            return Directory.Exists(runtimeRoot) && Directory.EnumerateDirectories(runtimeRoot)
                .Select(Path.GetFileName)
                .Any(static name => Version.TryParse(name, out Version? version) && version.Major == 8);
        }
        catch
        {
            // Enumeration errors such as denied access count as not installed, which makes
            // EnsureInstalledAsync try an install.
            return false;
        }
    }

    public static async Task EnsureInstalledAsync(string cacheDirectory, IProgress<InstallerProgress> progress, CancellationToken cancellationToken)
    {
        if (IsInstalled()) return;
        progress.Report(new InstallerProgress(InstallerStage.InstallingDotNet, InstallerLocalization.T("StageDotNet"), 52));
        Directory.CreateDirectory(cacheDirectory);
        string setupPath = Path.Combine(cacheDirectory, "windowsdesktop-runtime-8-win-x64.exe");

        using HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromMinutes(20) };
        using HttpResponseMessage response = await client.GetAsync(RuntimeUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // The setup file is closed before it is verified and started.
        await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (FileStream destination = new(setupPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true))
            await source.CopyToAsync(destination, cancellationToken);

        if (!AuthenticodeService.IsTrustedMicrosoftFile(setupPath)) throw new SecurityException("The downloaded .NET Runtime installer isn't trusted as a Microsoft-signed file.");
        // Shell execute with runas raises an elevation prompt. The arguments ask the setup to
        // install without UI and without restarting.
        ProcessStartInfo startInfo = new(setupPath, "/install /quiet /norestart") { UseShellExecute = true, Verb = "runas" };
        using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to start the .NET Desktop Runtime installer.");
        await process.WaitForExitAsync(cancellationToken);
        // Exit code 3010 is accepted alongside 0, but the runtime must also be found afterwards,
        // so a success code alone isn't enough.
        if (process.ExitCode is not 0 and not 3010 || !IsInstalled()) throw new InvalidOperationException($".NET 8 Desktop Runtime installation failed ({process.ExitCode}).");
        // Deleting the setup is best-effort, so a failure leaves the file in the cache without
        // failing the install.
        try { File.Delete(setupPath); } catch { }
    }
}
