/*
 * Starts CloudStandIn once as a fixture shared by the "Cloud" collection, reads the proxy address
 * and CA file path from its first two output lines, and kills it on Dispose. Tests take a fresh
 * directory from NewHome and call Run, which launches bale.dll as a child process. That process
 * gets HTTPS_PROXY and SSL_CERT_FILE for this fixture, the home as BALE_HOME, and stubs/bin first
 * on PATH.
 */
using System.Diagnostics;

namespace Bale.Tests;

[CollectionDefinition("Cloud")]
public class CloudCollection : ICollectionFixture<StandIn>;

/// <summary>The cloud stand-in (stubs/CloudStandIn) started as the README starts it, and bale run against it as a
/// user runs it: through HTTPS_PROXY and SSL_CERT_FILE, with stubs/bin's browser first on PATH.</summary>
public sealed class StandIn : IDisposable
{
    private static readonly string Build = AppContext.BaseDirectory;
    private readonly Process _process;

    public StandIn()
    {
        // Swapping the tests/Bale.Tests segment of the output directory keeps the bin and
        // configuration subfolders, so the stub is taken from the matching build.
        var stub = Build.Replace(Path.Combine("tests", "Bale.Tests"), Path.Combine("stubs", "CloudStandIn"));
        var caFile = Path.Combine(NewHome(), "ca.pem");
        _process = Process.Start(new ProcessStartInfo("dotnet", [stub + "CloudStandIn.dll", "0", caFile]) { RedirectStandardOutput = true })!;
        // The first output line is expected to hold one '=', and the proxy is the text after it.
        Proxy = _process.StandardOutput.ReadLine()!.Split('=')[1];
        // If the second line does not name the CA file exactly, the fixture constructor fails and
        // so does every test in the collection.
        Assert.Equal("export SSL_CERT_FILE=" + caFile, _process.StandardOutput.ReadLine());
        CaFile = caFile;
    }

    public string Proxy { get; }
    public string CaFile { get; }

    public void Dispose() => _process.Kill();

    public static string NewHome() => Directory.CreateTempSubdirectory("bale-test").FullName;

    /// <summary>The environment bale runs in: this stand-in, the home, and the person at the sign-in page.</summary>
    public Dictionary<string, string?> Environment(string home, string? user = null) => new()
    {
        ["HTTPS_PROXY"] = Proxy,
        ["SSL_CERT_FILE"] = CaFile,
        ["BALE_HOME"] = home,
        ["CLOUD_STAND_IN_USER"] = user,
        ["PATH"] = Path.GetFullPath(Path.Combine(Build, "../../../../../stubs/bin")) + ":" + System.Environment.GetEnvironmentVariable("PATH"),
    };

    public (string Command, string[] Arguments) Bale(params string[] args) => ("dotnet", [Path.Combine(Build, "bale.dll"), .. args]);

    public async Task<(int Code, string Out, string Error)> Run(string home, string? user, params string[] args)
    {
        var (command, arguments) = Bale(args);
        var info = new ProcessStartInfo(command, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in Environment(home, user)) info.Environment[name] = value;
        using var process = Process.Start(info)!;
        // Closing standard input gives bale end of input at once instead of leaving it waiting on
        // a read.
        process.StandardInput.Close();
        // Both streams are drained before waiting for exit, since a child blocked on a full pipe
        // would never exit.
        var (output, error) = (process.StandardOutput.ReadToEndAsync(), process.StandardError.ReadToEndAsync());
        await process.WaitForExitAsync();
        return (process.ExitCode, await output, await error);
    }
}
