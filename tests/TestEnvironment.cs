using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using GalriRel.Installer.Models;
using GalriRel.Installer.Stubs;

namespace GalriRel.Installer.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Runs before any engine type is first used, so LocalApplicationData (XDG_DATA_HOME on
    /// Linux), and every engine folder under it, is a temporary folder instead of the real
    /// profile.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryProfile()
    {
        var profile = Directory.CreateTempSubdirectory("galrirel-profile-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", profile);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(profile, true);
    }
}

/// <summary>
/// The one update server stand-in of the run. HttpClient.DefaultProxy is the setting that points
/// downloads.example at it; it is process-wide, so it is set once, before any client is made.
/// </summary>
public sealed class UpdateServerFixture : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("galrirel-server-").FullName;
    public UpdateServerStandIn Server { get; }

    public UpdateServerFixture()
    {
        Server = new UpdateServerStandIn(Root);
        HttpClient.DefaultProxy = new WebProxy(Server.ProxyUri);
    }

    /// <summary>Places a file at /update/&lt;relative&gt; on the stand-in.</summary>
    public void Serve(string relative, byte[] content)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
    }

    public void Dispose()
    {
        Server.Dispose();
        Directory.Delete(Root, true);
    }
}

/// <summary>Keeps every report in order, on the reporting thread.</summary>
internal sealed class ProgressRecorder : IProgress<InstallerProgress>
{
    public List<InstallerProgress> Reports { get; } = [];
    public void Report(InstallerProgress value) => Reports.Add(value);
}
