/*
 * Drives the read-only tools and the error wording end to end through the shared server; the
 * expected counts, ids and subjects come from StandIn's fixed mailboxes. Rows are taken apart with
 * regexes on the layout that MailFormatTests fixes, so a change there breaks these patterns too.
 */
using System.Text.RegularExpressions;

namespace Bale.Tests;

/// <summary>`bale mcp`'s reading tools, called as an MCP client calls them, against the Graph stand-in.</summary>
[Collection("Mail")]
public class McpReadingTests(Mailboxes mail)
{
    /// <summary>Each search row's account tag, in order.</summary>
    private static string[] Tags(string text) => Regex.Matches(text, @"\n\d+\. \[(\w+)\]").Select(m => m.Groups[1].Value).ToArray();

    /// <summary>
    /// Tool order matters: the first six are read-only, create_draft and create_reply_draft are not
    /// destructive, and update_draft is.
    /// </summary>
    [Fact]
    public async Task TheServerNamesItselfAndItsNineTools()
    {
        Assert.Equal("bale", mail.Client.ServerInfo.Name);
        Assert.Contains("Call list_accounts\nfirst.", mail.Client.ServerInstructions);
        var tools = (await mail.Client.ListToolsAsync()).ToDictionary(t => t.Name, t => t.ProtocolTool.Annotations!);
        Assert.Equal(["list_accounts", "list_folders", "search_mail", "get_message", "get_thread", "list_attachments", "create_draft", "create_reply_draft", "update_draft"], tools.Keys);
        Assert.All(tools.Values.Take(6), a => Assert.True(a.ReadOnlyHint));
        Assert.Equal([false, false, true], tools.Values.Skip(6).Select(a => a.DestructiveHint));
    }

    [Fact]
    public async Task ListAccountsGivesTheAliases()
        => Assert.EndsWith("- contoso: megan@contoso.example (work or school)\n- outlook: sam.rivera@outlook.example (personal)\n- fabrikam: lee@fabrikam.example (work or school)",
            await mail.Call("list_accounts", []));

    [Fact]
    public async Task ListFoldersGivesTheTopLevelOrAFoldersChildren()
    {
        // Each folder shows its item, unread and child counts, and passing parent lists that
        // folder's children instead.
        var top = await mail.Call("list_folders", new() { ["account"] = "contoso" });
        Assert.Contains("[contoso] 3 mail folders:\n- Inbox (id: megan-inbox; 8 items, 2 unread, 1 child folders)\n- Drafts (id: megan-drafts;", top);
        Assert.EndsWith("[contoso] 1 mail folders:\n- Projects (id: megan-projects; 1 items, 0 unread)",
            await mail.Call("list_folders", new() { ["account"] = "contoso", ["parent"] = "megan-inbox" }));
    }

    [Fact]
    public async Task SearchMergesEveryAccountNewestFirst()
    {
        // With no account, all three are searched and merged newest first, and the limit of 4
        // applies to the merged list.
        var text = await mail.Call("search_mail", new() { ["folder"] = "inbox", ["limit"] = 4 });
        Assert.Equal(["outlook", "contoso", "contoso", "contoso"], Tags(text));
        Assert.Equal(["Photos from the weekend", "Invoice overdue", "New sign-in to your account", "Contoso weekly"],
            Regex.Matches(text, @"Subject: (.*)\n").Select(m => m.Groups[1].Value));
    }

    /// <summary>
    /// A query search carries no $orderby, so rows are not merged by date but taken from each
    /// account in turn. An account that runs out is skipped, so outlook's single match leaves
    /// contoso and fabrikam alternating.
    /// </summary>
    [Fact]
    public async Task SearchWithAQueryTakesEachAccountInTurn()
        => Assert.Equal(["contoso", "outlook", "fabrikam", "contoso", "fabrikam"], Tags(await mail.Call("search_mail", new() { ["query"] = "invoice" })));

    [Fact]
    public async Task SearchNarrowsByDaysFolderAndMailbox()
    {
        // A from and to on the same day cover that whole day, newest first.
        var days = await mail.Call("search_mail", new() { ["account"] = "contoso", ["from"] = "2024-03-05", ["to"] = "2024-03-05" });
        Assert.Equal(["megan-05", "megan-04"], Regex.Matches(days, @"id: (\S+)").Select(m => m.Groups[1].Value));
        var sent = await mail.Call("search_mail", new() { ["account"] = "contoso", ["folder"] = "sentitems", ["query"] = "from:megan" });
        Assert.Equal(["megan-09", "megan-03"], Regex.Matches(sent, @"id: (\S+)").Select(m => m.Groups[1].Value));
        // mailbox with an account reads the shared mailbox through that account's sign-in.
        var shared = await mail.Call("search_mail", new() { ["account"] = "contoso", ["mailbox"] = "support@contoso.example" });
        Assert.Contains("3 messages:", shared);
        Assert.Contains("Subject: Refund request 5512", shared);
    }

    /// <summary>
    /// 60 is more than the 50 per page, so the count line, which is the second block after the
    /// notice, shows paging took place.
    /// </summary>
    [Fact]
    public async Task SearchPagesPastFiftyMessages()
        => Assert.StartsWith("60 messages:", (await mail.Call("search_mail", new() { ["account"] = "outlook", ["limit"] = 60 })).Split("\n\n")[1]);

    [Fact]
    public async Task GetMessageGivesTheBodyAsTextCut()
    {
        // The backreference makes the closing fence reuse the opening token, whatever it is, and
        // the cut reports 60 of 147.
        var text = await mail.Call("get_message", new() { ["account"] = "contoso", ["id"] = "megan-01", ["max_chars"] = 60 });
        Assert.Contains("Subject: Quarterly budget review\nhas attachments\n", text);
        Assert.Matches(@"\(body cut at 60 of 147 characters\)\n<<<mail-body (\w+)>>>\nHi Megan,\nThe Q1 budget is attached, with the notes from Tue\n<<<end-mail-body \1>>>$", text);
    }

    [Fact]
    public async Task GetThreadGivesTheNewestMessagesOldestFirst()
    {
        // max_messages keeps the newest three but lists them oldest first, and quoted earlier
        // messages are stripped from the bodies.
        var text = await mail.Call("get_thread", new() { ["account"] = "contoso", ["conversation_id"] = "conv-launch", ["max_messages"] = 3 });
        Assert.Contains("conversation: 3 messages, oldest first.", text);
        Assert.Equal(["megan-03", "megan-04", "megan-05"], Regex.Matches(text, @"\nid: (\S+)").Select(m => m.Groups[1].Value));
        Assert.Contains(">>>\nHappy to. I will draft it this week.\n<<<", text);
        Assert.DoesNotContain("Original message", text);
    }

    [Fact]
    public async Task ListAttachmentsGivesTheMetadata()
    {
        // The four attachments cover file, inline file, item and reference kinds, shown as
        // metadata only.
        var text = await mail.Call("list_attachments", new() { ["account"] = "contoso", ["id"] = "megan-01" });
        Assert.Contains("[contoso] 4 attachments on message megan-01 (metadata only):\n- Q1 budget.xlsx (", text);
        Assert.Contains("- logo.png (image/png, 5120 bytes, file, inline; id: att-2)\n- Tuesday meeting notes (message/rfc822, 10240 bytes, item; id: att-3)", text);
        Assert.Contains("312 bytes, reference; id: att-4)", text);
    }

    /// <summary>
    /// Each case sets one argument on a base set, and the expected text names the account and the
    /// Graph status and code.
    /// </summary>
    [Theory]
    [InlineData("search_mail", "mailbox", "support@contoso.example", "Name the account when you search a shared mailbox.")]
    [InlineData("list_folders", "mailbox", "support@contoso.example", "refused access for the fabrikam account (403 ErrorAccessDenied)")]
    [InlineData("get_message", "account", "nobody", "No account is called \"nobody\". The accounts are: contoso, outlook, fabrikam.")]
    [InlineData("get_message", "max_chars", 0, "max_chars must be at least 1.")]
    [InlineData("get_message", "id", "gone", "The item was not found in the fabrikam mailbox (404 ErrorItemNotFound)")]
    [InlineData("search_mail", "to", "2024-3-5", "to must be a date as yyyy-MM-dd, not \"2024-3-5\".")]
    [InlineData("search_mail", "query", "size>10", "rejected the request for the fabrikam account (400 BadRequest)")]
    public async Task AMistakeIsAToolErrorInBalesWords(string tool, string name, object value, string sentence)
    {
        // search_mail uses fabrikam except in the mailbox case, which leaves the account out to
        // reach the "Name the account" rule; the other tools target message lee-01.
        Dictionary<string, object?> arguments = tool == "search_mail" && name != "mailbox" ? new() { ["account"] = "fabrikam" }
            : tool == "search_mail" ? [] : new() { ["account"] = "fabrikam", ["id"] = "lee-01" };
        arguments[name] = value;
        Assert.Contains(sentence, await mail.Call(tool, arguments, error: true));
    }

    [Fact]
    public async Task ATokenTheServiceNoLongerKnowsAsksForSignIn()
    {
        // A new StandIn does not know the tokens kept in the fixture's Home, so its 401 must come
        // back as a request to run `bale account add`.
        using var restarted = new StandIn();
        await using var client = await mail.Connect(restarted);
        Assert.Contains("no longer accepts the outlook account's sign-in (401 InvalidAuthenticationToken): run `bale account add`",
            await Mailboxes.Call(client, "list_folders", new() { ["account"] = "outlook" }, error: true));
    }
}
