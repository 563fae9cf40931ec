/*
 * Runs the installer engine and update client against the fixture's loopback HTTPS server, which
 * serves the files placed with Serve and records each GET path. The server and its request log are
 * shared by every test in the class, so a test reads the request count before it acts and judges
 * only the requests after that. The install, cache and receipt paths sit under the temporary
 * profile set by the module initializer, so the tests create, inspect and delete them directly.
 */
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalriRel.Installer.Models;
using GalriRel.Installer.Services;

namespace GalriRel.Installer.Tests;

public class InstallerEngineTests(UpdateServerFixture fixture) : IClassFixture<UpdateServerFixture>
{
    /// <summary>
    /// Builds a manifest whose URL, size and SHA-256 all match the given package, so each test can
    /// break one field at a time; for the package [1, 2, 3], SizeBytes is 3 and Sha256 is the
    /// uppercase hex of its hash.
    /// </summary>
    private static UpdateManifest Manifest(string version, byte[] package) => new()
    {
        Version = version,
        DisplayVersion = version,
        Package = new UpdatePackageInfo
        {
            Url = $"https://downloads.example/update/stable/packages/GalriRel-{version}.zip",
            SizeBytes = package.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(package))
        }
    };

    [Fact]
    public async Task InstallStopsAtAManifestThePublisherDidNotSign()
    {
        var manifest = JsonSerializer.SerializeToUtf8Bytes(Manifest("1.0.0", [1, 2, 3]));
        using var ownKey = RSA.Create(3072);
        // The manifest is signed with PSS, but with a key made here rather than the publisher's,
        // so the engine must reject it as badly signed.
        var signature = ownKey.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        fixture.Serve("stable/manifest.json", manifest);
        fixture.Serve("stable/manifest.json.sig", Encoding.ASCII.GetBytes(Convert.ToBase64String(signature)));
        // Count taken now, so Skip(asked) below keeps only this install's requests.
        var asked = fixture.Server.Requests.Count;
        var progress = new ProgressRecorder();

        using var engine = new InstallerEngine();
        var error = await Assert.ThrowsAsync<SecurityException>(() =>
            engine.InstallLatestAsync(new InstallerOptions(true, true, false, false), progress, CancellationToken.None));

        Assert.Equal("The GalriRel update manifest signature is invalid.", error.Message);
        // Only the manifest and its signature are fetched, progress ends at CheckingLatestVersion,
        // and neither the install folder nor the receipt is created.
        Assert.Equal(["/update/stable/manifest.json", "/update/stable/manifest.json.sig"], fixture.Server.Requests.Skip(asked));
        Assert.Equal([InstallerStage.Preparing, InstallerStage.CheckingLatestVersion], progress.Reports.Select(r => r.Stage));
        Assert.False(Directory.Exists(InstallerEngine.InstallDirectory));
        Assert.False(File.Exists(InstallerEngine.ReceiptPath));
    }

    [Fact]
    public async Task PackageIsDownloadedOnceThenTakenFromTheCache()
    {
        // Random bytes give a package whose hash no other test's package shares.
        var package = RandomNumberGenerator.GetBytes(400_000);
        fixture.Serve("stable/packages/GalriRel-1.2.3.zip", package);
        var manifest = Manifest("1.2.3", package);
        var progress = new ProgressRecorder();
        using var client = new InstallerUpdateClient();

        var path = await client.DownloadPackageAsync(manifest, InstallerEngine.CacheDirectory, progress, CancellationToken.None);

        Assert.Equal(Path.Combine(InstallerEngine.CacheDirectory, "GalriRel-1.2.3.zip"), path);
        Assert.Equal(package, File.ReadAllBytes(path));
        // The final report carries the whole byte count and 100 percent.
        Assert.Equal(package.Length, progress.Reports[^1].BytesReceived);
        Assert.Equal(100, progress.Reports[^1].Percentage);
        // An unchanged request count after the second call shows the cached file is returned
        // without reaching the server.
        var asked = fixture.Server.Requests.Count;
        Assert.Equal(path, await client.DownloadPackageAsync(manifest, InstallerEngine.CacheDirectory, progress, CancellationToken.None));
        Assert.Equal(asked, fixture.Server.Requests.Count);
    }

    [Fact]
    public async Task PackageDownloadRefusesAWrongLengthAndManifestsOutsideTheStableRepository()
    {
        var package = RandomNumberGenerator.GetBytes(1_000);
        fixture.Serve("stable/packages/GalriRel-2.0.0.zip", package);
        using var client = new InstallerUpdateClient();
        Task Download(UpdateManifest manifest) =>
            client.DownloadPackageAsync(manifest, InstallerEngine.CacheDirectory, new ProgressRecorder(), CancellationToken.None);

        var longer = Manifest("2.0.0", package);
        // SizeBytes becomes 1,001 while the server sends 1,000 bytes; the hash still matches, so
        // only the size check can fail.
        longer.Package.SizeBytes++;
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Download(longer));
        Assert.Equal("The server reported an unexpected package size.", error.Message);

        // Each case below must fail before any request is sent, which the unchanged count checks
        // at the end: product, channel and a URL under beta raise SecurityException, and a
        // malformed hash raises InvalidDataException.
        var asked = fixture.Server.Requests.Count;
        var otherProduct = Manifest("2.0.0", package);
        otherProduct.Product = "GalriRelBeta";
        await Assert.ThrowsAsync<SecurityException>(() => Download(otherProduct));
        var otherChannel = Manifest("2.0.0", package);
        otherChannel.Channel = "beta";
        await Assert.ThrowsAsync<SecurityException>(() => Download(otherChannel));
        var outside = Manifest("2.0.0", package);
        outside.Package.Url = "https://downloads.example/update/beta/packages/GalriRel-2.0.0.zip";
        await Assert.ThrowsAsync<SecurityException>(() => Download(outside));
        var badHash = Manifest("2.0.0", package);
        badHash.Package.Sha256 = "not-a-sha256";
        await Assert.ThrowsAsync<InvalidDataException>(() => Download(badHash));
        Assert.Equal(asked, fixture.Server.Requests.Count);
    }

    [Fact]
    public void InstalledInfoReadsTheFileVersionOfGalriRelExe()
    {
        using var engine = new InstallerEngine();
        // With nothing installed the result is false with an empty version, yet still carries the
        // executable's path.
        Assert.Equal(new InstalledProductInfo(false, string.Empty, InstallerEngine.BrowserExecutable), engine.GetInstalledInfo());

        Directory.CreateDirectory(InstallerEngine.InstallDirectory);
        // The test assembly's own file is copied in as the executable, so the expected version is
        // that file's version.
        File.Copy(typeof(InstallerEngine).Assembly.Location, InstallerEngine.BrowserExecutable);
        try
        {
            Assert.Equal(new InstalledProductInfo(true, "1.0.0.0", InstallerEngine.BrowserExecutable), engine.GetInstalledInfo());
        }
        finally
        {
            // Removed so tests that expect no install folder still pass.
            Directory.Delete(InstallerEngine.InstallDirectory, true);
        }
    }
}
