/*
 * Drives the draft tools end to end through the shared Mail fixture, whose signed-in accounts and
 * running bale mcp server every test in the collection reuses. Draft ids are read from tool text
 * and fed to later calls, so these tests depend on the output layout and on StandIn's stored
 * messages.
 */
using System.Text.RegularExpressions;

namespace Bale.Tests;

/// <summary>`bale mcp`'s draft tools, called as an MCP client calls them, against the Graph stand-in.</summary>
[Collection("Mail")]
public class McpDraftTests(Mailboxes mail)
{
    /// <summary>
    /// The pattern needs "id:" at the start of a line, so the indented id lines of search rows
    /// never match.
    /// </summary>
    private static string Id(string draft) => Regex.Match(draft, @"\nid: (\S+)").Groups[1].Value;

    /// <summary>
    /// Every recipient list is filled, so an update can show which lists it left alone.
    /// </summary>
    private Task<string> Create(string subject) => mail.Call("create_draft", new()
    {
        ["account"] = "contoso", ["subject"] = subject, ["body"] = "Line one\nLine two",
        ["to"] = new[] { "adele@contoso.example" }, ["cc"] = new[] { "diego@contoso.example" }, ["bcc"] = new[] { "lynne@contoso.example" },
    });

    [Fact]
    public async Task CreateDraftMakesABaleDraftThatSearchFinds()
    {
        // Recipients given without a name are shown with their local part as the name, and the
        // link ends with the new id.
        var text = await Create("Agenda for the offsite");
        Assert.Contains("Created draft in [contoso]. It has not been sent: the user checks and sends it from Outlook.\n", text);
        Assert.EndsWith("Subject: Agenda for the offsite\nTo: adele <adele@contoso.example>\nCc: diego <diego@contoso.example>\n"
            + "Bcc: lynne <lynne@contoso.example>\nOpen in Outlook: https://outlook.office365.com/owa/?ItemID=" + Id(text), text);
        // Searching the drafts folder finds it by query, and the row is marked draft with a
        // conversation id built from the draft id.
        var drafts = await mail.Call("search_mail", new() { ["account"] = "contoso", ["folder"] = "drafts", ["query"] = "offsite" });
        Assert.Contains($"Subject: Agenda for the offsite\n   id: {Id(text)}\n   conversation: conv-{Id(text)}\n   draft\n   Preview: Line one Line two", drafts);
    }

    [Fact]
    public async Task ARecipientThatIsNotAPlainAddressIsRefusedBeforeAnythingIsSent()
    {
        // The folder listings before and after must match, so the refused draft changed no folder
        // counts.
        var before = await mail.Call("list_folders", new() { ["account"] = "contoso" });
        Assert.Contains("\"Adele <adele@contoso.example>\" isn't a plain email address.", await mail.Call("create_draft", new()
        {
            ["account"] = "contoso", ["subject"] = "s", ["body"] = "b", ["to"] = new[] { "Adele <adele@contoso.example>" },
        }, error: true));
        Assert.Equal(before, await mail.Call("list_folders", new() { ["account"] = "contoso" }));
    }

    [Fact]
    public async Task CreateReplyDraftRepliesInTheConversation()
    {
        // The reply goes to the original sender with an "RE:" subject, and its line break survives
        // into the body above the quoted original.
        var reply = await mail.Call("create_reply_draft", new() { ["account"] = "contoso", ["id"] = "megan-07", ["comment"] = "Yes please,\n12:30?" });
        Assert.Contains("Created reply draft in [contoso].", reply);
        Assert.Contains("Subject: RE: Lunch on Friday?\nTo: Lynne Robbins <lynne@contoso.example>\nOpen in Outlook:", reply);
        var draft = await mail.Call("get_message", new() { ["account"] = "contoso", ["id"] = Id(reply) });
        Assert.Contains("conversation: conv-lunch\n", draft);
        Assert.Matches(@">>>\nYes please,\n12:30\?\n[\s\S]*Are you free for lunch on Friday\?", draft);
        // reply_all puts the original's other recipients in Cc.
        var all = await mail.Call("create_reply_draft", new() { ["account"] = "contoso", ["id"] = "megan-02", ["comment"] = "Noted.", ["reply_all"] = true });
        Assert.Contains("To: Diego Siciliani <diego@contoso.example>\nCc: Adele Vance <adele@contoso.example>\n", all);
    }

    [Fact]
    public async Task UpdateDraftChangesOnlyTheFieldsGiven()
    {
        var id = Id(await Create("First subject"));
        var text = await mail.Call("update_draft", new() { ["account"] = "contoso", ["id"] = id, ["subject"] = "Second subject", ["to"] = Array.Empty<string>() });
        // The changed list names exactly the given fields: an empty To clears it, while Cc and Bcc
        // stay.
        Assert.Contains("Updated draft (changed: subject, to) in [contoso].", text);
        Assert.Contains("Subject: Second subject\nTo: (none)\nCc: diego <diego@contoso.example>\nBcc: lynne", text);
    }

    [Theory]
    [InlineData("megan-03", "Sent", "That message is not a draft: bale only changes drafts.")]
    [InlineData("megan-10", "Mine", "bale didn't create that draft (it has no \"bale\" category), so bale won't change it")]
    [InlineData("megan-10", null, "Nothing to change: give a subject, body or recipients.")]
    public async Task UpdateDraftRefusesWhatIsNotItsToChange(string id, string? subject, string sentence)
    {
        // For each refusal, get_message confirms the new subject was never written.
        Assert.Contains(sentence, await mail.Call("update_draft", new() { ["account"] = "contoso", ["id"] = id, ["subject"] = subject }, error: true));
        Assert.DoesNotContain($"Subject: {subject}\n", await mail.Call("get_message", new() { ["account"] = "contoso", ["id"] = id }));
    }
}
