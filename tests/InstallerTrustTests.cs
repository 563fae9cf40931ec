/*
 * Checks the InstallerTrust rules without touching the network: which URIs count as update
 * addresses, which strings count as SHA-256 values, and that a signature from any key other than
 * the publisher's fails.
 */
using System.Security.Cryptography;
using System.Text;
using GalriRel.Installer.Services;

namespace GalriRel.Installer.Tests;

public class InstallerTrustTests
{
    /// <summary>
    /// Each rejected address changes one part of a trusted one: the scheme, the host, port 8443, a
    /// user name, or a path outside /update/; an explicit port 443 is accepted.
    /// </summary>
    [Theory]
    [InlineData("https://downloads.example/update/stable/manifest.json", true)]
    [InlineData("https://downloads.example:443/update/stable/manifest.json", true)]
    [InlineData("http://downloads.example/update/stable/manifest.json", false)]
    [InlineData("https://updates.example/update/stable/manifest.json", false)]
    [InlineData("https://downloads.example:8443/update/stable/manifest.json", false)]
    [InlineData("https://user@downloads.example/update/stable/manifest.json", false)]
    [InlineData("https://downloads.example/files/stable/manifest.json", false)]
    public void OnlyHttpsOnTheUpdateHostUnderUpdateIsTrusted(string address, bool trusted) =>
        Assert.Equal(trusted, InstallerTrust.IsTrustedUpdateUri(new Uri(address)));

    /// <summary>
    /// Either letter case passes; 63 digits, or a non-hex "g", fails.
    /// </summary>
    [Theory]
    [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", true)]
    [InlineData("0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF", true)]
    [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcde", false)]
    [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdeg", false)]
    public void Sha256MustBeSixtyFourHexDigits(string value, bool valid) =>
        Assert.Equal(valid, InstallerTrust.IsValidSha256(value));

    [Fact]
    public void OnlyThePublishersKeyMakesAValidSignature()
    {
        var payload = Encoding.UTF8.GetBytes("{\"product\":\"GalriRel\"}");
        // A signature that is not base64 yields false rather than an exception.
        Assert.False(InstallerTrust.VerifyDetachedSignature(payload, Encoding.ASCII.GetBytes("not base64!")));

        using var ownKey = RSA.Create(3072);
        var signature = ownKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        Assert.False(InstallerTrust.VerifyDetachedSignature(payload, Encoding.ASCII.GetBytes(Convert.ToBase64String(signature))));
    }
}
