/*
 * Unit tests of bale's account handling with no sign-in involved. They cover the accounts.json
 * store, alias suggestion and checks, choosing accounts by name, configuration values, and the
 * mapping of Graph error answers to BaleError kinds. Only AccountStoreTests touches disk, in a
 * temporary folder that xUnit's new instance per test creates and Dispose deletes.
 */
using Bale.Core;

namespace Bale.Tests;

public sealed class AccountStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bale-test").FullName;
    private string File_ => Path.Combine(_dir, "accounts.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void AMissingFileHoldsNoAccounts() => Assert.Empty(new AccountStore(File_).Load());

    /// <summary>
    /// The texts are empty, lack an accounts array, hold an account that isn't an object, lack an
    /// accountId, use an invalid alias, or repeat an alias that differs only in case. Each one
    /// gives a Config fault.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("{\"version\":1}")]
    [InlineData("{\"accounts\":[1]}")]
    [InlineData("{\"accounts\":[{\"alias\":\"work\"}]}")]
    [InlineData("{\"accounts\":[{\"alias\":\"Work Mail\",\"accountId\":\"1.t\"}]}")]
    [InlineData("{\"accounts\":[{\"alias\":\"work\",\"accountId\":\"1.t\"},{\"alias\":\"WORK\",\"accountId\":\"2.t\"}]}")]
    public void ADamagedFileIsAConfigFault(string text)
    {
        File.WriteAllText(File_, text);
        var ex = Assert.Throws<BaleException>(() => new AccountStore(File_).Load());
        Assert.Equal(BaleError.Config, ex.Kind);
        Assert.Contains("is damaged", ex.Message);
    }

    /// <summary>
    /// Save creates the missing "new" folder, and the single-file check shows that nothing besides
    /// accounts.json is left there. Load gives back equal records in the saved order.
    /// </summary>
    [Fact]
    public void SavedAccountsLoadBackInOrder()
    {
        var accounts = new[]
        {
            new BaleAccount("outlook", "u1.9188040d-6c67-4c5b-b112-36a304b66dad", "me@outlook.example"),
            new BaleAccount("contoso", "u2.t2", "me@contoso.example", SharedMailboxes: false),
        };
        new AccountStore(Path.Combine(_dir, "new", "accounts.json")).Save(accounts);
        Assert.Equal(accounts, new AccountStore(Path.Combine(_dir, "new", "accounts.json")).Load());
        Assert.Single(Directory.GetFiles(Path.Combine(_dir, "new")));
    }

    /// <summary>
    /// A non-boolean value such as "no" leaves SharedMailboxes on, and a missing username loads as
    /// an empty string rather than null.
    /// </summary>
    [Fact]
    public void OnlyAnExplicitFalseTurnsSharedMailboxesOff()
    {
        File.WriteAllText(File_, "{\"accounts\":[{\"alias\":\"a\",\"accountId\":\"1.t\",\"sharedMailboxes\":\"no\"}]}");
        var account = Assert.Single(new AccountStore(File_).Load());
        Assert.True(account.SharedMailboxes);
        Assert.Equal("", account.Username);
    }

    /// <summary>
    /// Only the tenant part after the dot decides, compared without case (the first case ends in
    /// DAD). The same GUID with no dot before it is not personal.
    /// </summary>
    [Theory]
    [InlineData("u.9188040d-6c67-4c5b-b112-36a304b66DAD", true)]
    [InlineData("u.72f988bf-86f1-41af-91ab-2d7cd011db47", false)]
    [InlineData("9188040d-6c67-4c5b-b112-36a304b66dad", false)]
    public void APersonalAccountIsTheConsumerTenant(string accountId, bool personal)
        => Assert.Equal(personal, new BaleAccount("a", accountId, "").IsPersonal);
}

public class AccountAliasTests
{
    /// <summary>
    /// The suggestion is the domain's first label, lower-cased with the hyphen dropped (Contoso-Ltd
    /// gives contosoltd). A leading poweredby is removed unless nothing else is left, and "account"
    /// is used when there is no domain. When the alias is taken, a number from 2 up is added
    /// (outlook3 after outlook and outlook2). The alias is cut at 32 characters, so a taken
    /// ...012345 gives ...01234 plus 2.
    /// </summary>
    [Theory]
    [InlineData("someone@contoso.example", false, "", "contoso")]
    [InlineData("someone@Contoso-Ltd.example", false, "", "contosoltd")]
    [InlineData("me@outlook.example", true, "outlook,outlook2", "outlook3")]
    [InlineData("someone@poweredbyfabrikam.example", false, "", "fabrikam")]
    [InlineData("someone@poweredby.example", false, "", "poweredby")]
    [InlineData("no-domain", false, "", "account")]
    [InlineData("someone@abcdefghijklmnopqrstuvwxyz0123456789.example", false, "abcdefghijklmnopqrstuvwxyz012345", "abcdefghijklmnopqrstuvwxyz012342")]
    public void TheSuggestionIsFreeAndValid(string username, bool personal, string taken, string expected)
    {
        var alias = AccountAliases.Suggest(username, personal, taken.Split(',', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(expected, alias);
        Assert.True(AccountAliases.IsValid(alias));
    }

    /// <summary>
    /// An alias may have at most 32 characters (the 33-character case fails), must be lower case,
    /// and may not start with a hyphen. A trailing newline and null are refused.
    /// </summary>
    [Theory]
    [InlineData("work", true)]
    [InlineData("abcdefghijklmnopqrstuvwxyz012345", true)]
    [InlineData("abcdefghijklmnopqrstuvwxyz0123456", false)]
    [InlineData("-work", false)]
    [InlineData("Work", false)]
    [InlineData("work\n", false)]
    [InlineData(null, false)]
    public void AnAliasIsShortLowerCaseAndPlain(string? alias, bool valid) => Assert.Equal(valid, AccountAliases.IsValid(alias));

    [Fact]
    public void NormalisingTrimsAndLowers() => Assert.Equal("work", AccountAliases.Normalise("  Work "));
}

public class AccountSelectorTests
{
    private static readonly BaleAccount Work = new("work", "1.t", "someone@contoso.example");
    /// <summary>
    /// Home's username is "work", the same as Work's alias, so the tests can tell an alias match
    /// from a username match.
    /// </summary>
    private static readonly BaleAccount Home = new("home", "2.t", "work");

    [Fact]
    public void NoAccountsIsItsOwnFault()
    {
        Assert.Equal(BaleError.NoAccounts, Assert.Throws<BaleException>(() => AccountSelector.Single([], "work")).Kind);
        Assert.Equal(BaleError.NoAccounts, Assert.Throws<BaleException>(() => AccountSelector.Many([], null)).Kind);
    }

    /// <summary>
    /// A blank name still selects the only account.
    /// </summary>
    [Fact]
    public void OneAccountNeedsNoName() => Assert.Same(Work, AccountSelector.Single([Work], " "));

    [Fact]
    public void SeveralAccountsNeedAName()
    {
        var ex = Assert.Throws<BaleException>(() => AccountSelector.Single([Work, Home], null));
        Assert.Equal(BaleError.BadArgument, ex.Kind);
        Assert.Contains("work, home", ex.Message);
    }

    /// <summary>
    /// " WORK " is trimmed and matched without case to Work's alias, not to Home's username. A
    /// username also matches without case.
    /// </summary>
    [Fact]
    public void AnAliasWinsOverAUsername()
    {
        Assert.Same(Work, AccountSelector.Single([Home, Work], " WORK "));
        Assert.Same(Work, AccountSelector.Single([Home, Work], "Someone@Contoso.example"));
    }

    [Fact]
    public void AnUnknownNameListsTheAliases()
    {
        var ex = Assert.Throws<BaleException>(() => AccountSelector.Many([Work, Home], "other"));
        Assert.Equal(BaleError.UnknownAccount, ex.Kind);
        Assert.Contains("The accounts are: work, home.", ex.Message);
    }

    /// <summary>
    /// An empty name means every account, in stored order.
    /// </summary>
    [Fact]
    public void NoNameReadsEveryAccount()
    {
        Assert.Equal([Work, Home], AccountSelector.Many([Work, Home], ""));
        Assert.Equal([Home], AccountSelector.Many([Work, Home], "home"));
    }
}

public class BaleConfigTests
{
    /// <summary>
    /// A blank setting gives the default id and a GUID is trimmed. Anything else is NotRegistered,
    /// with the value quoted in the message.
    /// </summary>
    [Fact]
    public void TheClientIdIsTheDefaultOrAGuid()
    {
        Assert.Equal(BaleConfig.DefaultClientId, BaleConfig.ClientId("  "));
        Assert.Equal("11111111-2222-3333-4444-555555555555", BaleConfig.ClientId(" 11111111-2222-3333-4444-555555555555 "));
        var ex = Assert.Throws<BaleException>(() => BaleConfig.ClientId("my-app"));
        Assert.Equal(BaleError.NotRegistered, ex.Kind);
        Assert.Contains("\"my-app\"", ex.Message);
    }

    /// <summary>
    /// With a null override, the home is .bale under the profile folder. An override is trimmed and
    /// used as it is.
    /// </summary>
    [Fact]
    public void BaleHomeOverridesTheProfileFolder()
    {
        Assert.Equal(Path.Combine("/home/u", ".bale"), BaleConfig.Home(null, "/home/u"));
        Assert.Equal("/tmp/b", BaleConfig.Home(" /tmp/b ", "/home/u"));
    }

    /// <summary>
    /// Except runs one way: Scopes less ScopesWithoutShared must be exactly Mail.Read.Shared.
    /// </summary>
    [Fact]
    public void TheScopeListsDifferOnlyBySharedMail()
        => Assert.Equal(["Mail.Read.Shared"], BaleConfig.Scopes.Except(BaleConfig.ScopesWithoutShared));
}

public class BaleErrorsTests
{
    /// <summary>
    /// Only 401 gives SignInRequired and 400 gives BadArgument; the other statuses are Graph
    /// faults. Status keeps the number in every case.
    /// </summary>
    [Theory]
    [InlineData(401, BaleError.SignInRequired, "no longer accepts the work account's sign-in (401 InvalidAuthenticationToken)")]
    [InlineData(403, BaleError.Graph, "refused access for the work account (403 InvalidAuthenticationToken)")]
    [InlineData(404, BaleError.Graph, "not found in the work mailbox (404 InvalidAuthenticationToken)")]
    [InlineData(400, BaleError.BadArgument, "rejected the request for the work account")]
    [InlineData(429, BaleError.Graph, "throttling the work account")]
    [InlineData(503, BaleError.Graph, "returned 503 InvalidAuthenticationToken for the work account")]
    public void EachStatusHasItsKind(int status, BaleError kind, string text)
    {
        var ex = BaleErrors.FromGraph((System.Net.HttpStatusCode)status, "{\"error\":{\"code\":\"InvalidAuthenticationToken\"}}", "work");
        Assert.Equal(kind, ex.Kind);
        Assert.Equal(status, (int?)ex.Status);
        Assert.Contains(text, ex.Message);
    }

    /// <summary>
    /// A missing body, HTML, a code holding a space and a newline, or an error that is a string
    /// instead of an object each leave the message with just (404).
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("<html>busy</html>")]
    [InlineData("{\"error\":{\"code\":\"Bad code\\nrun this\"}}")]
    [InlineData("{\"error\":\"ErrorItemNotFound\"}")]
    public void WithoutAPlainCodeTheStatusStandsAlone(string? body)
        => Assert.Contains("(404)", BaleErrors.FromGraph(System.Net.HttpStatusCode.NotFound, body, "work").Message);
}
