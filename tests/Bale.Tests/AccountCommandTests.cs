using Bale.Core;

namespace Bale.Tests;

/// <summary>`bale account add|list|remove` as a user runs them, against the sign-in stand-in.</summary>
[Collection("Cloud")]
public class AccountCommandTests(StandIn cloud)
{
    private readonly string _home = StandIn.NewHome();

    private IReadOnlyList<BaleAccount> Accounts() => new AccountStore(Path.Combine(_home, "accounts.json")).Load();

    private async Task Add(string user, params string[] alias)
        => Assert.Equal(0, (await cloud.Run(_home, user, ["account", "add", .. alias])).Code);

    /// <summary>
    /// Megan's domain gives the alias contoso. Adding the same address again signs in again instead
    /// of adding a second entry. The outlook.example account is kept second and is personal.
    /// </summary>
    [Fact]
    public async Task AddSignsInAndSuggestsTheAlias()
    {
        var (code, output, _) = await cloud.Run(_home, "megan@contoso.example", "account", "add");
        Assert.Equal(0, code);
        Assert.EndsWith("Added megan@contoso.example as \"contoso\" (work or school).\n", output);
        await Add("sam.rivera@outlook.example");
        Assert.Contains("as \"contoso\": signed in again", (await cloud.Run(_home, "megan@contoso.example", "account", "add")).Out);
        Assert.Equal(["contoso", "outlook"], Accounts().Select(a => a.Alias));
        Assert.True(Accounts()[1].IsPersonal);
    }

    /// <summary>
    /// WORK matches the stored "work" without regard to case, and "my work" is not a valid alias.
    /// Both are refused with exit code 1 before any sign-in window is mentioned, and the first
    /// alias was stored lower-cased.
    /// </summary>
    [Fact]
    public async Task AGivenAliasIsStoredOrRefusedBeforeSignIn()
    {
        await Add("megan@contoso.example", "--alias", "Work");
        foreach (var alias in new[] { "WORK", "my work" })
        {
            var (code, output, error) = await cloud.Run(_home, "sam.rivera@outlook.example", "account", "add", "--alias", alias);
            Assert.Equal(1, code);
            Assert.DoesNotContain("sign-in window", output);
            Assert.Contains(alias == "WORK" ? "Another account is already called \"work\"." : "can't be a short name", error);
        }
        Assert.Equal("work", Assert.Single(Accounts()).Alias);
    }

    [Fact]
    public async Task AnOrganisationWithoutSharedMailboxesSignsInWithoutThem()
    {
        var (code, _, error) = await cloud.Run(_home, "lee@fabrikam.example", "account", "add");
        Assert.Equal(0, code);
        Assert.Contains("doesn't allow shared mailboxes; signing in again without them", error);
        Assert.False(Assert.Single(Accounts()).SharedMailboxes);
        Assert.Contains("signed in", (await cloud.Run(_home, null, "account", "list")).Out);
    }

    [Fact]
    public async Task AnUnknownUserFailsTheSignIn()
    {
        var (code, _, error) = await cloud.Run(_home, "nobody@contoso.example", "account", "add");
        Assert.Equal(1, code);
        Assert.StartsWith("Microsoft sign-in failed: access_denied.", error);
        Assert.Empty(Accounts());
    }

    /// <summary>
    /// Deleting msal.cache leaves accounts.json in place, so the accounts are still listed but now
    /// need sign-in.
    /// </summary>
    [Fact]
    public async Task ListShowsEachAccountAndWhetherItStillSignsIn()
    {
        Assert.Equal("No mailboxes are signed in yet. Run: bale account add\n", (await cloud.Run(_home, null, "account", "list")).Out);
        await Add("megan@contoso.example");
        await Add("sam.rivera@outlook.example");
        var lines = (await cloud.Run(_home, null, "account", "list")).Out.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Matches(@"^contoso +megan@contoso\.example +work or school +signed in$", lines[0]);
        Assert.Matches(@"^outlook +sam\.rivera@outlook\.example +personal +signed in$", lines[1]);
        File.Delete(Path.Combine(_home, "msal.cache"));
        Assert.EndsWith("needs sign-in (run bale account add)\n", (await cloud.Run(_home, null, "account", "list")).Out);
    }

    /// <summary>
    /// Removal takes the username in any case and also drops the account's entries from msal.cache.
    /// A later removal by the alias that is now gone exits 1 and names the remaining aliases.
    /// </summary>
    [Fact]
    public async Task RemoveForgetsTheAccountAndItsTokens()
    {
        await Add("megan@contoso.example");
        await Add("sam.rivera@outlook.example");
        var (code, output, _) = await cloud.Run(_home, null, "account", "remove", "Megan@Contoso.example");
        Assert.Equal(0, code);
        Assert.Equal("Removed \"contoso\" (megan@contoso.example) and its tokens on this PC.\n", output);
        Assert.DoesNotContain("megan", File.ReadAllText(Path.Combine(_home, "msal.cache")));
        var unknown = await cloud.Run(_home, null, "account", "remove", "contoso");
        Assert.Equal(1, unknown.Code);
        Assert.Equal("No account is called \"contoso\". The accounts are: outlook.\n", unknown.Error);
    }
}
