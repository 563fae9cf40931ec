/*
 * Holds the fixed checks that decide whether downloaded update data is accepted. These are an
 * RSA-PSS signature check against an embedded public key, a streaming SHA-256 of a file, a strict
 * shape check for update URLs and a format check for hex digests. The members keep no state and
 * can be called in any order.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace GalriRel.Installer.Services;

public static class InstallerTrust
{
    public const string ProductName = "GalriRel";
    public const string UpdateHost = "downloads.example";
    public const string UpdatePathPrefix = "/update/";

    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAugfSGlqr4uzbtHHunZ2C\n" +
        "EluP1iw9ptq/sjcN2Uza/NIIjeS+w+uRP0+u0cRCZRSydgFIwIGuQQdn8cG/5fh6\n" +
        "kLL2PiUCT6qHNZb9twB254if41kB/Ke/mg6tgH5N7sOEjXjcwfhvZS12zeAzJrWQ\n" +
        "NbcRsmZOJ5s6YS+4vL7yH52vC3ukr6OdY6fgagSOklPr5cHIGiUZw1ulY5dTiiN/\n" +
        "vx/xJ02r5seeddoOCfBAD4bZjoKr6Q9tEYwNcaUp/FkbucjytXCafX+pcM2/gGpq\n" +
        "liyJopyDywycfg8lyVzKUxBwSs0GyKMKdGl4aapoCa+v6fOwdgy+EtJSlGqbiMtv\n" +
        "WTbVnCuSmUH5riVbtZ9tfSHyQjMWOaMCbHM2b0pev9ygB19bRRNVnlPNIzxHbmaF\n" +
        "J2CrRgpg0my+Fq8ltxx15UidOKYrOT0pV8LTjCOCZgS3vh9ye/MzMqzZC9yjAKdJ\n" +
        "5+CBStMRhCPBoHW02XMl95C6L6vZvf8ZCDo4rzBbyHjTAgMBAAE=\n" +
        "-----END PUBLIC KEY-----";

    public static bool VerifyDetachedSignature(byte[] payload, byte[] signatureDocument)
    {
        try
        {
            // The signature document is Base64 text, and trimming drops trailing newlines.
            // Malformed Base64, a failed key import or a bad signature all end in the catch and
            // return false, so callers get a reject instead of an exception.
            var base64 = System.Text.Encoding.ASCII.GetString(signatureDocument).Trim();
            var signature = Convert.FromBase64String(base64);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch
        {
            return false;
        }
    }

    public static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            131072,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The result is 64 lowercase hex characters. A missing file or a cancelled token throws
        // here instead of returning a value.
        var digest = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// The absolute check comes first because &amp;&amp; short-circuits, and Scheme, Host and Port
    /// throw on a relative Uri. An explicit port such as 8443 fails, while an https URL with no
    /// port reports 443. A URL carrying user:password@ is rejected even on the right host.
    /// </summary>
    public static bool IsTrustedUpdateUri(Uri uri) =>
        uri.IsAbsoluteUri &&
        string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(uri.Host, UpdateHost, StringComparison.OrdinalIgnoreCase) &&
        uri.AbsolutePath.StartsWith(UpdatePathPrefix, StringComparison.OrdinalIgnoreCase) &&
        string.IsNullOrEmpty(uri.UserInfo) &&
        uri.Port == 443;

    /// <summary>
    /// This accepts either letter case, while ComputeSha256Async always returns lowercase.
    /// </summary>
    public static bool IsValidSha256(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Length == 64 &&
        value.All(ch => ch is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');
}
