// Stand-in for the GalriRel update server, downloads.example, which can't be reached from this
// machine. It is not the real server: it serves the files of one local folder over HTTPS as
// downloads.example, through a loopback proxy. The installer reaches it unchanged once its proxy
// setting (HttpClient.DefaultProxy, or HTTPS_PROXY) points at ProxyUri; the trusted host, port and
// public key in the installer stay as they are.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace GalriRel.Installer.Stubs;

/// <summary>
/// Answers "CONNECT downloads.example:443", then speaks TLS with a self-signed certificate for
/// downloads.example and serves GET /update/&lt;path&gt; from &lt;root&gt;/&lt;path&gt;, with Content-Length
/// and 404 for an absent file. The certificate is trusted through the current user's Root store
/// while the stand-in runs, and removed on dispose.
/// </summary>
public sealed class UpdateServerStandIn : IDisposable
{
    private const string Host = "downloads.example";
    private const string PathPrefix = "/update/";
    private readonly string _root;
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _certificate;
    private readonly X509Certificate2 _trusted;
    private readonly ConcurrentQueue<string> _requests = new();

    public UpdateServerStandIn(string root)
    {
        _root = Path.GetFullPath(root);
        // A subject of its own each run: certificates left in the store under one subject make
        // later chains fail as UntrustedRoot.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN=GalriRel update stand-in {Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(Host);
        request.CertificateExtensions.Add(names.Build());
        _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        _trusted = new X509Certificate2(_certificate.RawData);
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(_trusted);
        }
        _listener.Start();
        _ = AcceptAsync();
    }

    public Uri ProxyUri => new($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/");

    /// <summary>The paths of the GET requests received, in order.</summary>
    public IReadOnlyCollection<string> Requests => _requests;

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var network = client.GetStream();
                if (await ReadHeadAsync(network) is not { } connect) return;
                if (connect.Split(' ') is not ["CONNECT", $"{Host}:443", _])
                {
                    await WriteAsync(network, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }
                await WriteAsync(network, "HTTP/1.1 200 Connection Established\r\n\r\n");
                await using var tls = new SslStream(network);
                await tls.AuthenticateAsServerAsync(_certificate);
                // One connection carries as many requests as the client sends on it.
                while (await ReadHeadAsync(tls) is { } line) await AnswerAsync(tls, line);
            }
            catch (Exception)
            {
                // The client closed or reset the connection.
            }
        }
    }

    private async Task AnswerAsync(Stream stream, string requestLine)
    {
        if (requestLine.Split(' ') is not ["GET", var target, _])
        {
            await WriteAsync(stream, "HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n");
            return;
        }
        _requests.Enqueue(target);
        var path = Uri.UnescapeDataString(target.Split('?')[0]);
        var file = path.StartsWith(PathPrefix, StringComparison.Ordinal)
            ? Path.GetFullPath(Path.Combine(_root, path[PathPrefix.Length..]))
            : null;
        if (file is null || !file.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
        {
            await WriteAsync(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n");
            return;
        }
        var body = await File.ReadAllBytesAsync(file);
        await WriteAsync(stream, $"HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: {body.Length}\r\n\r\n");
        await stream.WriteAsync(body);
        await stream.FlushAsync();
    }

    /// <summary>
    /// Reads one request head byte by byte, so nothing after its blank line is consumed, and
    /// returns its first line; null when the connection ends first.
    /// </summary>
    private static async Task<string?> ReadHeadAsync(Stream stream)
    {
        var head = string.Empty;
        var buffer = new byte[1];
        while (!head.EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (await stream.ReadAsync(buffer) == 0) return null;
            head += (char)buffer[0];
        }
        return head[..head.IndexOf("\r\n", StringComparison.Ordinal)];
    }

    private static async Task WriteAsync(Stream stream, string text)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes(text));
        await stream.FlushAsync();
    }

    public void Dispose()
    {
        _listener.Stop();
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(_trusted);
        }
        _trusted.Dispose();
        _certificate.Dispose();
    }
}
