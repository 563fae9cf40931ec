/*
 * Detects an installed runtime by reading a "pv" version value from EdgeUpdate client registry
 * keys. When none is found, it downloads a setup program and checks its signature through
 * AuthenticodeService. It then runs the setup silently and confirms success by reading the
 * registry again. EnsureInstalledAsync is the only method that downloads or launches anything, and
 * it does nothing when GetInstalledVersion already finds a version.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security;
using GalriRel.Installer.Models;
using Microsoft.Win32;

namespace GalriRel.Installer.Services;

public static class WebView2RuntimeService
{
    private const string RuntimeGuid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    private static readonly Uri BootstrapperUri = new("https://go.microsoft.com/fwlink/p/?LinkId=2124703");

    public static string? GetInstalledVersion()
    {
        // On a 64-bit system the WOW6432Node machine key is checked first, then the per-user key,
        // then the native machine key. On a 32-bit system the machine key is checked, then the
        // user key. The first valid version found wins.
        foreach (var (hive, path) in Environment.Is64BitOperatingSystem
            ? new[]
            {
                (RegistryHive.LocalMachine, $@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{RuntimeGuid}"),
                (RegistryHive.CurrentUser, $@"Software\Microsoft\EdgeUpdate\Clients\{RuntimeGuid}"),
                (RegistryHive.LocalMachine, $@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{RuntimeGuid}")
            }
            : new[]
            {
                (RegistryHive.LocalMachine, $@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{RuntimeGuid}"),
                (RegistryHive.CurrentUser, $@"Software\Microsoft\EdgeUpdate\Clients\{RuntimeGuid}")
            })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                using var key = baseKey.OpenSubKey(path);
                var version = key?.GetValue("pv") as string;
                if (Version.TryParse(version, out var parsed) && parsed > new Version(0, 0, 0, 0)) return version;
            }
            catch { }
        }
        return null;
    }

    public static async Task EnsureInstalledAsync(string cacheDirectory, IProgress<InstallerProgress> progress, CancellationToken cancellationToken)
    {
        if (GetInstalledVersion() is not null) return;
        // Progress jumps to a fixed 56 percent for this stage, because no finer measure is
        // available while setup runs.
        progress.Report(new InstallerProgress(InstallerStage.InstallingWebView2, InstallerLocalization.T("StageWebView2"), 56));
        Directory.CreateDirectory(cacheDirectory);
        var setupPath = Path.Combine(cacheDirectory, "MicrosoftEdgeWebview2Setup.exe");
        // Unlike the update client, this one follows redirects. The signature check on the saved
        // file is what gates launching it.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromMinutes(15) };
        using var response = await client.GetAsync(BootstrapperUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // FileMode.Create overwrites any earlier setup file. The streams close when this block
        // ends, before the file is checked and run.
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var destination = new FileStream(setupPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            await source.CopyToAsync(destination, cancellationToken);

        if (!AuthenticodeService.IsTrustedMicrosoftFile(setupPath)) throw new SecurityException("The downloaded WebView2 installer isn't trusted as a Microsoft-signed file.");
        var startInfo = new ProcessStartInfo(setupPath, "/silent /install") { UseShellExecute = false, CreateNoWindow = true };
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to start the WebView2 Runtime installer.");
        await process.WaitForExitAsync(cancellationToken);
        // A non-zero exit code is tolerated if the runtime is nevertheless detected afterward.
        if (process.ExitCode != 0 && GetInstalledVersion() is null) throw new InvalidOperationException($"WebView2 Runtime installation failed ({process.ExitCode}).");
        if (GetInstalledVersion() is null) throw new InvalidOperationException("WebView2 Runtime is still unavailable after installation.");
        // Removing the setup file is best effort, and a failure here does not fail the install.
        try { File.Delete(setupPath); } catch { }
    }
}
