using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using Bale.Core;

namespace Bale.Cli;

/// <summary>
/// The wiring shared by every <c>bale</c> command and by the MCP server: the one token
/// cache, the account roster, and one HTTP client.
/// </summary>
internal sealed class BaleContext
{
    private BaleAuth? _auth;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public BaleContext()
    {
        // BALE_HOME, when set, is passed in ahead of the user profile folder, and BaleConfig.Home
        // decides which one to use.
        Home = BaleConfig.Home(
            Environment.GetEnvironmentVariable(BaleConfig.HomeVariable),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        Store = new AccountStore(Path.Combine(Home, "accounts.json"));
        // One HttpClient per context is reused by every mail client, so connections are pooled
        // rather than opened per request.
        Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("bale/" + Version);
    }

    public string Home { get; }

    public AccountStore Store { get; }

    public HttpClient Http { get; }

    public static string ClientId() =>
        BaleConfig.ClientId(Environment.GetEnvironmentVariable(BaleConfig.ClientIdVariable));

    /// <summary>The Microsoft sign-in, built once.</summary>
    public async Task<BaleAuth> AuthAsync()
    {
        // The client ID is read before the early return, so its lookup runs on every call, even
        // once auth is built.
        var clientId = ClientId();
        if (_auth is not null) return _auth;
        // The semaphore makes concurrent first callers build the MSAL app and its cache helper
        // only once; later callers return before waiting.
        await _gate.WaitAsync();
        try
        {
            return _auth ??= await BaleAuth.CreateAsync(clientId, Home);
        }
        finally
        {
            _gate.Release();
        }
    }

    public IReadOnlyList<BaleAccount> Accounts() => Store.Load();

    /// <summary>
    /// One client per command or message: the token behind it is silent (MSAL refreshes the
    /// access token from the cache), so holding it for the whole message is safe.
    /// </summary>
    public async Task<GraphMailClient> ClientAsync(BaleAccount account, string? mailbox = null)
    {
        var auth = await AuthAsync();
        return new GraphMailClient(Http, auth.TokenFor(account), account.Alias, mailbox: mailbox);
    }

    /// <summary>
    /// Drops build metadata after '+'; for example "1.2.3+abc" becomes "1.2.3". With no attribute,
    /// "0.0.0" is used.
    /// </summary>
    public static string Version { get; } =
        (typeof(BaleContext).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>())
        ?.InformationalVersion.Split('+')[0] ?? "0.0.0";
}

/// <summary>Diagnostics for an MCP stdio server: stderr only, stdout is the protocol.</summary>
internal static class Log
{
    public static void Info(string text) => Write("info", text);

    public static void Error(string text) => Write("error", text);

    /// <summary>
    /// Timestamps are UTC with invariant culture, so the format does not change with the machine's
    /// locale.
    /// </summary>
    private static void Write(string level, string text) =>
        Console.Error.WriteLine(
            $"{DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)} bale {level} {text}");
}
