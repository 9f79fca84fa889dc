/*
 * Parses the command line into the bale subcommands and maps each outcome to a process exit code:
 * 0 for success, 2 for usage errors, and 1 for the sign-in, bale and cancellation failures caught
 * in Main. Each account subcommand builds its own BaleContext, gets the shared sign-in from it,
 * loads the roster, changes it and saves the whole list back. Adding a mailbox signs in first,
 * then decides whether this is a known account signing in again or a new one that needs a short
 * name. Ctrl+C cancels the token passed to every command instead of ending the process.
 */
using Bale.Cli;
using Bale.Core;
using Microsoft.Identity.Client;

internal static class Program
{
    private const string Usage = """
        bale: several Microsoft mailboxes for Claude. Claude reads mail and writes drafts; you send them from Outlook.

        Usage:
          bale account add [--alias <name>]   Sign a mailbox in (opens the Microsoft sign-in window)
          bale account list                   List the signed-in mailboxes
          bale account remove <name>          Forget a mailbox and its tokens on this PC
          bale mcp                            Run the MCP server on stdin/stdout (Claude starts this)
          bale --version                      Print the version

        Set-up: docs/setup.md in TaldeLia/bale.
        """;

    private static async Task<int> Main(string[] args)
    {
        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so the cancelled token unwinds pending awaits
        // into the OperationCanceledException handler below.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        try
        {
            return await RunAsync(args, cts.Token);
        }
        catch (BaleException ex)
        {
            // Only the exception's message is printed, with no stack trace.
            await Console.Error.WriteLineAsync(ex.Message);
            return 1;
        }
        catch (MsalException ex)
        {
            await Console.Error.WriteLineAsync($"Microsoft sign-in failed: {ex.ErrorCode}. {ex.Message}");
            return 1;
        }
        catch (OperationCanceledException)
        {
            await Console.Error.WriteLineAsync("Cancelled.");
            return 1;
        }
    }

    /// <summary>
    /// List patterns match the whole argument array exactly, so extra or misplaced arguments fall
    /// through to Unknown. For example, "account add --alias" with no name has three elements,
    /// matches no pattern and exits with 2. An empty command line also prints usage but exits with
    /// 2, while an explicit help request exits with 0.
    /// </summary>
    internal static async Task<int> RunAsync(string[] args, CancellationToken ct) => args switch
    {
        ["--help"] or ["-h"] or ["help"] => Help(0),
        [] => Help(2),
        ["--version"] or ["-v"] or ["version"] => Version(),
        ["mcp"] => await McpTools.RunAsync(new BaleContext(), ct),
        ["account", "add"] => await AccountAdd(null, ct),
        ["account", "add", "--alias", var alias] => await AccountAdd(alias, ct),
        ["account", "list"] => await AccountList(ct),
        ["account", "remove", var alias] => await AccountRemove(alias),
        _ => Unknown(args),
    };

    private static int Help(int exitCode)
    {
        Console.WriteLine(Usage);
        return exitCode;
    }

    private static int Version()
    {
        Console.WriteLine($"bale {BaleContext.Version}");
        return 0;
    }

    private static int Unknown(string[] args)
    {
        Console.Error.WriteLine($"Unknown command: bale {string.Join(' ', args)}");
        Console.Error.WriteLine(Usage);
        return 2;
    }

    internal static async Task<int> AccountAdd(string? aliasArgument, CancellationToken ct)
    {
        var context = new BaleContext();
        var auth = await context.AuthAsync();
        var accounts = context.Accounts().ToList();

        // A name given on the command line is checked before the sign-in window opens, so a bad or
        // taken name fails without a wasted sign-in.
        if (aliasArgument is not null)
            CheckAliasFree(AccountAliases.Normalise(aliasArgument), accounts, ownAccountId: null);

        Console.WriteLine("Opening the Microsoft sign-in window: pick or add the mailbox's account.");
        var signedIn = await auth.SignInAsync(ct);

        // Matching on the account id rather than the username means that signing the same account
        // in again refreshes its username and shared-mailbox flag but keeps its alias.
        var existing = accounts.FindIndex(a => a.AccountId == signedIn.AccountId);
        if (existing >= 0)
        {
            accounts[existing] = accounts[existing] with
            {
                Username = signedIn.Username,
                SharedMailboxes = signedIn.SharedMailboxes,
            };
            context.Store.Save(accounts);
            Console.WriteLine($"{signedIn.Username} was already added as \"{accounts[existing].Alias}\": signed in again.");
            return 0;
        }

        // The record is built before any alias is chosen so that IsPersonal can steer the
        // suggestion and the final message. The chosen alias replaces "x" when the account is
        // added.
        var placeholder = new BaleAccount("x", signedIn.AccountId, signedIn.Username, signedIn.SharedMailboxes);
        var suggestion = AccountAliases.Suggest(
            signedIn.Username, placeholder.IsPersonal, accounts.Select(a => a.Alias));
        var alias = aliasArgument is not null
            ? AccountAliases.Normalise(aliasArgument)
            : AskForAlias(suggestion, accounts);

        accounts.Add(placeholder with { Alias = alias });
        context.Store.Save(accounts);
        Console.WriteLine($"Added {signedIn.Username} as \"{alias}\" ({(placeholder.IsPersonal ? "personal" : "work or school")}).");
        return 0;
    }

    internal static string AskForAlias(string suggested, List<BaleAccount> accounts)
    {
        // With redirected input nobody can answer the prompt, so the suggestion is returned
        // without asking.
        if (Console.IsInputRedirected)
            return suggested;
        while (true)
        {
            Console.Write($"Short name for this mailbox [{suggested}]: ");
            var answer = Console.ReadLine();
            // An empty answer takes the suggestion. The loop repeats, printing each rejection,
            // until CheckAliasFree accepts the name.
            var alias = string.IsNullOrWhiteSpace(answer) ? suggested : AccountAliases.Normalise(answer);
            try
            {
                CheckAliasFree(alias, accounts, ownAccountId: null);
                return alias;
            }
            catch (BaleException ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }

    /// <summary>
    /// The ownAccountId parameter excludes one account from the clash check, but every caller here
    /// passes null, so any match counts. The comparison ignores case, so "Work" clashes with an
    /// existing "work".
    /// </summary>
    internal static void CheckAliasFree(string alias, IReadOnlyList<BaleAccount> accounts, string? ownAccountId)
    {
        if (!AccountAliases.IsValid(alias))
            throw new BaleException(
                BaleError.BadArgument,
                $"\"{alias}\" can't be a short name: use 1 to 32 letters, digits or '-', starting with a letter or digit.");
        if (accounts.Any(a => a.AccountId != ownAccountId && string.Equals(a.Alias, alias, StringComparison.OrdinalIgnoreCase)))
            throw new BaleException(BaleError.BadArgument, $"Another account is already called \"{alias}\".");
    }

    internal static async Task<int> AccountList(CancellationToken ct)
    {
        var context = new BaleContext();
        var auth = await context.AuthAsync();
        var accounts = context.Accounts();
        if (accounts.Count == 0)
        {
            Console.WriteLine("No mailboxes are signed in yet. Run: bale account add");
            return 0;
        }
        // Each account gets a silent token request, which also refreshes its tokens. An account
        // that needs interaction is shown as needing sign-in instead of failing the whole list.
        foreach (var account in accounts)
        {
            var state = await auth.IsSignedInAsync(account, ct)
                ? "signed in"
                : "needs sign-in (run bale account add)";
            // Columns are padded to 16, 40 and 15 characters; longer values widen the row rather
            // than being cut.
            Console.WriteLine($"{account.Alias,-16} {account.Username,-40} {(account.IsPersonal ? "personal" : "work or school"),-15} {state}");
        }
        return 0;
    }

    internal static async Task<int> AccountRemove(string alias)
    {
        var context = new BaleContext();
        var auth = await context.AuthAsync();
        var accounts = context.Accounts().ToList();
        var account = AccountSelector.Single(accounts, alias);
        // Tokens leave the cache before the entry is dropped from the roster and the list is
        // saved.
        await auth.SignOutAsync(account.AccountId);
        accounts.Remove(account);
        context.Store.Save(accounts);
        Console.WriteLine($"Removed \"{account.Alias}\" ({account.Username}) and its tokens on this PC.");
        return 0;
    }
}
