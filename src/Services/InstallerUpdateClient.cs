/*
 * Fetches a signed update manifest and the package it names from one fixed HTTPS host.
 * GetStableManifestAsync downloads the manifest and its detached signature as size-capped byte
 * arrays. It verifies the signature over those exact bytes before parsing them, then checks the
 * parsed fields. DownloadPackageAsync repeats that field check and reuses a cached zip whose hash
 * matches. Otherwise it streams the body into a ".part" file under size limits and moves the file
 * into place with retries. Automatic redirects are off, and any 3xx status is refused. The
 * instance owns its single HttpClient and releases it in Dispose.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Text.Json;
using GalriRel.Installer.Models;

namespace GalriRel.Installer.Services;

public sealed class InstallerUpdateClient : IDisposable
{
    /// <summary>
    /// The caps are 256 KiB for the manifest, 16 KiB for its signature and 2 GiB for a package.
    /// </summary>
    private const int MaxManifestBytes = 262_144;
    private const int MaxSignatureBytes = 16_384;
    private const long MaxPackageBytes = 2_147_483_648;
    /// <summary>
    /// Relative paths such as "stable/manifest.json" resolve against this base. Under standard Uri
    /// rules, the prefix must end in "/" or its last segment is replaced.
    /// </summary>
    private static readonly Uri BaseUri = new($"https://{InstallerTrust.UpdateHost}{InstallerTrust.UpdatePathPrefix}");
    private readonly HttpClient _client;
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    public InstallerUpdateClient()
    {
        // With redirects off, a 3xx status arrives as an ordinary response, which the status
        // checks then refuse instead of following.
        var handler = new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
        _client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(45) };
        _client.DefaultRequestHeaders.UserAgent.ParseAdd("GalriRelSetup/1.0 SecureBootstrapper/1.0");
    }

    public async Task<UpdateManifest> GetStableManifestAsync(CancellationToken cancellationToken)
    {
        var manifestUri = new Uri(BaseUri, "stable/manifest.json");
        var signatureUri = new Uri(BaseUri, "stable/manifest.json.sig");
        var manifestBytes = await DownloadSmallAsync(manifestUri, MaxManifestBytes, cancellationToken);
        var signature = await DownloadSmallAsync(signatureUri, MaxSignatureBytes, cancellationToken);
        // The signature must be checked before deserializing, so that JSON parsing only ever sees
        // bytes that passed verification.
        if (!InstallerTrust.VerifyDetachedSignature(manifestBytes, signature)) throw new SecurityException("The GalriRel update manifest signature is invalid.");
        // Deserialize yields null for the JSON literal null, and that case is turned into an error
        // here.
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestBytes, _json) ?? throw new InvalidDataException("The GalriRel update manifest is unreadable.");
        ValidateManifest(manifest);
        return manifest;
    }

    public async Task<string> DownloadPackageAsync(UpdateManifest manifest, string cacheDirectory, IProgress<InstallerProgress> progress, CancellationToken cancellationToken)
    {
        // This is checked again because callers may pass any manifest object, not only one
        // returned by GetStableManifestAsync.
        ValidateManifest(manifest);
        Directory.CreateDirectory(cacheDirectory);
        var finalPath = Path.Combine(cacheDirectory, $"GalriRel-{manifest.Version}.zip");
        // On a cache hit the path is returned without any network traffic. A file whose hash
        // differs is deleted so the download can replace it.
        if (File.Exists(finalPath)) if (string.Equals(await InstallerTrust.ComputeSha256Async(finalPath, cancellationToken), manifest.Package.Sha256, StringComparison.OrdinalIgnoreCase)) return finalPath; else File.Delete(finalPath);
        // A leftover partial file must be removed because the FileStream below uses
        // FileMode.CreateNew, which throws if the file exists.
        var partial = finalPath + ".part"; if (File.Exists(partial)) File.Delete(partial);
        var uri = new Uri(manifest.Package.Url, UriKind.Absolute);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if ((int)response.StatusCode is >= 300 and < 400) throw new SecurityException("HTTP redirects are refused for GalriRel packages.");
        response.EnsureSuccessStatusCode();
        var contentLength = response.Content.Headers.ContentLength;
        // The pattern "is > MaxPackageBytes" is false when the length header is absent, so a
        // missing header is only limited by the counting loop.
        if (contentLength is > MaxPackageBytes || manifest.Package.SizeBytes > MaxPackageBytes) throw new InvalidDataException("The GalriRel package is too large.");
        if (contentLength.HasValue && manifest.Package.SizeBytes > 0 && contentLength.Value != manifest.Package.SizeBytes) throw new InvalidDataException("The server reported an unexpected package size.");
        long received = 0; var buffer = new byte[128 * 1024];
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken)) await using (var destination = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            // The byte count is checked before each write, so an overlong body is rejected before
            // the extra bytes reach disk. Progress is received divided by signed size; for
            // example, 50 MB of 200 MB reports 25.
            while (true) { var read = await source.ReadAsync(buffer, cancellationToken); if (read == 0) break; received += read; if (received > MaxPackageBytes || (manifest.Package.SizeBytes > 0 && received > manifest.Package.SizeBytes)) throw new InvalidDataException("The package exceeded its signed size."); await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken); progress.Report(new InstallerProgress(InstallerStage.Downloading, InstallerLocalization.T("StageDownloading"), manifest.Package.SizeBytes > 0 ? received * 100d / manifest.Package.SizeBytes : 0, received, manifest.Package.SizeBytes)); }
            await destination.FlushAsync(cancellationToken);
        }
        // A body shorter than the signed size is refused, and the file is never moved to its final
        // name.
        if (manifest.Package.SizeBytes > 0 && received != manifest.Package.SizeBytes) throw new InvalidDataException("The downloaded package is incomplete.");
        // The move happens after the using block has closed the destination stream, so the file is
        // no longer held open.
        await MoveDownloadedPackageWithRetryAsync(partial, finalPath, cancellationToken);
        return finalPath;
    }

    private static async Task MoveDownloadedPackageWithRetryAsync(string source, string destination, CancellationToken cancellationToken)
    {
        // Failed attempts 1 through 5 wait 350, 700, 1050, 1400 and 1750 ms. On attempt 6 the
        // exception filter is false, so an IOException propagates.
        const int attempts = 6;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                File.Move(source, destination, overwrite: true);
                return;
            }
            catch (IOException exception) when (attempt < attempts)
            {
                InstallerLog.Write($"Package move temporarily blocked (attempt {attempt}/{attempts}). Source: {source} Destination: {destination}", exception);
                await Task.Delay(TimeSpan.FromMilliseconds(350 * attempt), cancellationToken);
            }
        }
        File.Move(source, destination, overwrite: true);
    }

    private async Task<byte[]> DownloadSmallAsync(Uri uri, int maxBytes, CancellationToken cancellationToken)
    {
        // The host is checked before any request is sent.
        if (!InstallerTrust.IsTrustedUpdateUri(uri)) throw new SecurityException("Untrusted update address.");
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if ((int)response.StatusCode is >= 300 and < 400) throw new SecurityException("Update redirects are refused.");
        response.EnsureSuccessStatusCode();
        // Reject early when the server advertises too much, but still count in the loop, since the
        // header may be absent or wrong.
        var advertised = response.Content.Headers.ContentLength; if (advertised.HasValue && advertised.Value > maxBytes) throw new InvalidDataException("Update document is too large.");
        using var output = new MemoryStream();
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        var buffer = new byte[16 * 1024];
        // With a 16384 cap, holding 16000 bytes and reading 1000 more gives 17000, which throws
        // before writing.
        while (true) { var read = await input.ReadAsync(buffer, cancellationToken); if (read == 0) break; if (output.Length + read > maxBytes) throw new InvalidDataException("Update document is too large."); await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken); }
        return output.ToArray();
    }

    private static void ValidateManifest(UpdateManifest manifest)
    {
        if (manifest.SchemaVersion != 1 || !string.Equals(manifest.Product, "GalriRel", StringComparison.Ordinal)) throw new SecurityException("The signed manifest does not target GalriRel.");
        if (!string.Equals(manifest.Channel, "stable", StringComparison.Ordinal)) throw new SecurityException("The online installer accepts only the Stable channel.");
        if (!Version.TryParse(manifest.Version, out _)) throw new InvalidDataException("Invalid GalriRel version.");
        // The package URL must be absolute, on the trusted update host and under
        // "/update/stable/packages/".
        if (manifest.Package is null || !Uri.TryCreate(manifest.Package.Url, UriKind.Absolute, out var uri) || !InstallerTrust.IsTrustedUpdateUri(uri) || !uri.AbsolutePath.StartsWith("/update/stable/packages/", StringComparison.Ordinal)) throw new SecurityException("The package address is outside the trusted Stable repository.");
        if (!InstallerTrust.IsValidSha256(manifest.Package.Sha256) || manifest.Package.SizeBytes <= 0) throw new InvalidDataException("Invalid signed package metadata.");
    }

    /// <summary>
    /// By default, disposing HttpClient also disposes the handler it was constructed with.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
