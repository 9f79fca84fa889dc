using System.Runtime.InteropServices;
using Bale.Core;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Microsoft.Identity.Client.Extensions.Msal;

namespace Bale.Cli;

/// <summary>
/// Microsoft sign-in for the <c>bale</c> native authentication application: one token cache on
/// this PC, an interactive sign-in through the Windows broker, and silent
/// token refresh for the connector.
/// </summary>
internal sealed class BaleAuth
{
    private readonly IPublicClientApplication _app;

    private BaleAuth(IPublicClientApplication app) => _app = app;

    /// <summary>Builds the shared token cache under <paramref name="home"/>.</summary>
    public static async Task<BaleAuth> CreateAsync(string clientId, string home)
    {
        Directory.CreateDirectory(home);
        // The authority accepts both work/school and personal Microsoft accounts; the broker is
        // used on Windows, and the localhost redirect serves the browser flow when the broker is
        // not used.
        var app = PublicClientApplicationBuilder.Create(clientId)
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
            .WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows) { Title = "bale" })
            .WithParentActivityOrWindow(ConsoleWindow.Handle)
            .WithRedirectUri("http://localhost")
            .Build();
        // The cache file "msal.cache" sits in the home folder, and every BaleAuth built on the
        // same home shares it, so the CLI and the MCP server see the same sign-ins.
        var properties = new StorageCreationPropertiesBuilder("msal.cache", home).WithLinuxUnprotectedFile().Build();
        var cache = await MsalCacheHelper.CreateAsync(properties);
        cache.RegisterCache(app.UserTokenCache);
        return new BaleAuth(app);
    }

    /// <summary>
    /// Runs the interactive sign-in and returns the signed-in mailbox's
    /// identity. If the signed-in account cannot get the shared-mailbox scopes, signs in again
    /// without them.
    /// </summary>
    public async Task<SignedIn> SignInAsync(CancellationToken ct)
    {
        // Some accounts reject the shared-mailbox scopes. In that case the user is asked to sign
        // in a second time, and the account is recorded with SharedMailboxes = false.
        try
        {
            var result = await InteractiveAsync(BaleConfig.Scopes, ct);
            return new SignedIn(result.Account.HomeAccountId.Identifier, result.Account.Username, true);
        }
        catch (MsalServiceException ex) when (IsInvalidScope(ex))
        {
            await Console.Error.WriteLineAsync(
                "This account doesn't allow shared mailboxes; signing in again without them.");
            var result = await InteractiveAsync(BaleConfig.ScopesWithoutShared, ct);
            return new SignedIn(result.Account.HomeAccountId.Identifier, result.Account.Username, false);
        }
    }

    private Task<AuthenticationResult> InteractiveAsync(IReadOnlyList<string> scopes, CancellationToken ct) =>
        _app.AcquireTokenInteractive(scopes)
            .WithPrompt(Prompt.SelectAccount)
            .WithParentActivityOrWindow(ConsoleWindow.Handle())
            .ExecuteAsync(ct);

    /// <summary>
    /// The error code and the AADSTS70011 text are both checked because the rejection can come in
    /// either form.
    /// </summary>
    private static bool IsInvalidScope(MsalServiceException ex) =>
        ex.ErrorCode == "invalid_scope" || ex.Message.Contains("AADSTS70011", StringComparison.Ordinal);

    /// <summary>Whether this mailbox still signs in silently (and refreshes to keep it that way).</summary>
    public async Task<bool> IsSignedInAsync(BaleAccount account, CancellationToken ct)
    {
        try
        {
            await TokenFor(account)(ct);
            return true;
        }
        catch (BaleException ex) when (ex.Kind == BaleError.SignInRequired)
        {
            return false;
        }
    }

    /// <summary>The connector-facing token source for one mailbox.</summary>
    public Func<CancellationToken, Task<string>> TokenFor(BaleAccount account) => async ct =>
    {
        var msalAccount = await _app.GetAccountAsync(account.AccountId)
            ?? throw BaleErrors.SignInRequired(account.Alias);
        // Silent requests must ask for the same scopes the account was granted at sign-in,
        // otherwise MSAL would demand interaction.
        var scopes = account.SharedMailboxes ? BaleConfig.Scopes : BaleConfig.ScopesWithoutShared;
        try
        {
            var result = await _app.AcquireTokenSilent(scopes, msalAccount).ExecuteAsync(ct);
            return result.AccessToken;
        }
        catch (MsalUiRequiredException)
        {
            throw BaleErrors.SignInRequired(account.Alias);
        }
    };

    /// <summary>Forgets the account and its tokens on this PC.</summary>
    public async Task SignOutAsync(string accountId)
    {
        // Removing an account that is not in the cache is a no-op, so the roster entry can still
        // be dropped.
        var msalAccount = await _app.GetAccountAsync(accountId);
        if (msalAccount is not null)
            await _app.RemoveAsync(msalAccount);
    }

    public sealed record SignedIn(string AccountId, string Username, bool SharedMailboxes);
}

/// <summary>The console's own window handle, so the broker pops its sign-in dialog properly.</summary>
internal static partial class ConsoleWindow
{
    /// <summary>
    /// GA_ROOTOWNER finds the top-level owner of the console window, which the broker uses as the
    /// parent of its dialog.
    /// </summary>
    private const uint GaRootOwner = 3;

    [LibraryImport("kernel32.dll")]
    private static partial IntPtr GetConsoleWindow();

    [LibraryImport("user32.dll")]
    private static partial IntPtr GetAncestor(IntPtr hwnd, uint flags);

    /// <summary>The window handle, or 0 when there is no console.</summary>
    public static IntPtr Handle()
    {
        if (!OperatingSystem.IsWindows()) return IntPtr.Zero;
        var console = GetConsoleWindow();
        // With no console window, 0 is returned rather than calling GetAncestor on a null handle.
        return console == IntPtr.Zero ? IntPtr.Zero : GetAncestor(console, GaRootOwner);
    }
}
