/*
 * Pins the exact Graph requests that Bale.Core builds: search and thread URLs, draft and reply
 * JSON, the mailbox root, and the host check whose true result the test names as getting a token.
 * Tests compare whole strings or parsed JSON, so any change in parameter order, escaping or
 * defaults fails them. The last class swaps in an HttpMessageHandler that records each request
 * line and answers with a fixed draft, so the mail client runs without a network.
 */
using System.Text.Json;
using Bale.Core;

namespace Bale.Tests;

public class GraphMailQueryTests
{
    /// <summary>
    /// Expected values go through the same Uri.EscapeDataString, so each assertion can state the
    /// Graph syntax unescaped.
    /// </summary>
    private static string Escaped(string text) => Uri.EscapeDataString(text);

    [Fact]
    public void AQueryIsQuotedOnceWithTheWholeLastDay()
    {
        // Stray quotes and the trailing backslash are dropped, and the query and dates are joined
        // with AND inside one quoted $search. An end day of 5 becomes an exclusive bound on day 6,
        // so the whole last day counts. A limit of 80 is sent as $top=50, which caps the page.
        var url = GraphMailQuery.Search(new MailSearch("from:ann \"invoice\\", new DateOnly(2024, 3, 1), new DateOnly(2024, 3, 5), null, 80), "me/");
        Assert.Equal("me/messages?$search=" + Escaped("\"from:ann invoice AND received>=2024-03-01 AND received<2024-03-06\"")
            + "&$top=50&$select=" + GraphMailQuery.SummarySelect, url);
    }

    [Fact]
    public void WithoutAQueryDatesFilterAndNewestComeFirst()
    {
        // A query of only quotes and blanks counts as none, so the dates go into $filter with
        // newest first. The last day of a year rolls to the next year's midnight UTC, the trimmed
        // folder becomes a mailFolders segment, and the escaped mailbox root passes through
        // unchanged.
        var url = GraphMailQuery.Search(new MailSearch(" \"\" ", null, new DateOnly(2024, 12, 31), " inbox ", 10), "users/x%40y/");
        Assert.Equal("users/x%40y/mailFolders/inbox/messages?$filter=" + Escaped("receivedDateTime lt 2025-01-01T00:00:00Z")
            + "&$orderby=" + Escaped("receivedDateTime desc") + "&$top=10&$select=" + GraphMailQuery.SummarySelect, url);
    }

    /// <summary>
    /// The folder id is escaped as one segment, so slash, ? and = cannot add path parts or start a
    /// query. With no query and no dates, only $orderby follows.
    /// </summary>
    [Fact]
    public void AFolderIdCannotChangeThePath()
        => Assert.StartsWith("me/mailFolders/AQ%2F%3F%3D/messages?$orderby=",
            GraphMailQuery.Search(new MailSearch(null, null, null, "AQ/?=", 1), "me/"));

    [Fact]
    public void ImpossibleSearchesAreRefused()
    {
        // A from-date after the to-date and a limit of 0 are both refused as BadArgument before
        // any URL exists.
        Assert.Equal(BaleError.BadArgument, Assert.Throws<BaleException>(() =>
            GraphMailQuery.Search(new MailSearch(null, new DateOnly(2024, 3, 2), new DateOnly(2024, 3, 1), null), "me/")).Kind);
        Assert.Equal(BaleError.BadArgument, Assert.Throws<BaleException>(() =>
            GraphMailQuery.Search(new MailSearch("x", null, null, null, 0), "me/")).Kind);
    }

    [Fact]
    public void AThreadIsOneConversationsFilter()
    {
        // The single quote is doubled, as OData string literals need, so the id cannot close the
        // literal; a blank id throws.
        Assert.Equal("me/messages?$filter=" + Escaped("conversationId eq 'a''b'") + "&$top=50&$select=" + GraphMailQuery.ThreadSelect,
            GraphMailQuery.Thread("a'b", "me/"));
        Assert.Throws<BaleException>(() => GraphMailQuery.Thread(" ", "me/"));
    }
}

public class GraphDraftJsonTests
{
    [Fact]
    public void ANewDraftIsPlainTextTaggedAndLeavesOutEmptyLists()
    {
        // The subject and addresses are trimmed, and the body is sent as Text unchanged, so "<"
        // stays. The draft is tagged with the bale category, and the empty Cc list is left out of
        // the JSON entirely.
        using var doc = JsonDocument.Parse(GraphDraftJson.NewDraft(new DraftContent(" Hi ", "a<b", [" ann@contoso.example "], [], ["bo@contoso.example"])));
        var root = doc.RootElement;
        Assert.Equal("Hi", root.GetProperty("subject").GetString());
        Assert.Equal("Text", root.GetProperty("body").GetProperty("contentType").GetString());
        Assert.Equal("a<b", root.GetProperty("body").GetProperty("content").GetString());
        Assert.Equal("bale", root.GetProperty("categories")[0].GetString());
        Assert.Equal("ann@contoso.example", root.GetProperty("toRecipients")[0].GetProperty("emailAddress").GetProperty("address").GetString());
        Assert.Equal(1, root.GetProperty("bccRecipients").GetArrayLength());
        Assert.False(root.TryGetProperty("ccRecipients", out _));
    }

    [Theory]
    [InlineData("Ann <ann@contoso.example>")]
    [InlineData("ann@contoso.example, bo@contoso.example")]
    [InlineData("ann")]
    public void OnlyAPlainAddressIsARecipient(string address)
    {
        // A display-name form, a comma list and a bare name are each refused, so one string is
        // exactly one address.
        var ex = Assert.Throws<BaleException>(() => GraphDraftJson.NewDraft(new DraftContent("s", "b", [], [address], [])));
        Assert.Equal(BaleError.BadArgument, ex.Kind);
        Assert.Contains("isn't a plain email address", ex.Message);
    }

    [Fact]
    public void RecipientsAreCappedAcrossTheLists()
    {
        var addresses = Enumerable.Range(0, 51).Select(i => $"p{i}@contoso.example").ToArray();
        // 50 To plus 50 Cc is accepted, and 51 plus 50 is refused, so the cap of 100 counts all
        // lists together; Patch sums Cc and Bcc the same way.
        GraphDraftJson.NewDraft(new DraftContent("s", "b", addresses[..50], addresses[..50], []));
        Assert.Contains("at most 100", Assert.Throws<BaleException>(() =>
            GraphDraftJson.NewDraft(new DraftContent("s", "b", addresses, addresses[..50], []))).Message);
        Assert.Throws<BaleException>(() => GraphDraftJson.Patch(new DraftPatch(Cc: addresses, Bcc: addresses)));
    }

    [Fact]
    public void APatchWritesOnlyWhatIsGiven()
    {
        // An empty patch is refused. Only given fields are written, with the subject trimmed, and
        // an empty To stays [] so it clears the recipients.
        Assert.Contains("Nothing to change", Assert.Throws<BaleException>(() => GraphDraftJson.Patch(new DraftPatch())).Message);
        Assert.Equal("{\"subject\":\"New\",\"toRecipients\":[]}", GraphDraftJson.Patch(new DraftPatch(Subject: " New ", To: [])));
    }

    [Fact]
    public void AReplyCommentIsEncodedWithItsLines()
        => Assert.Equal("{\"comment\":\"a \\u0026lt; b\\u003Cbr\\u003Ec\",\"message\":{\"categories\":[\"bale\"]}}",
            GraphDraftJson.Reply("a < b\r\nc"));
}

public class GraphUrlsTests
{
    [Fact]
    public void AMailboxIsTheUserOrACheckedAddress()
    {
        // A blank mailbox means the signed-in user's own ("me/"); an address is trimmed and
        // escaped whole, so + and @ become %2B and %40.
        Assert.Equal("me/", GraphUrls.MailboxRoot(" "));
        Assert.Equal("users/shared%2Bdesk%40contoso.example/", GraphUrls.MailboxRoot(" shared+desk@contoso.example "));
    }

    /// <summary>
    /// Path segments, backslashes and strings without @ are refused, so a mailbox cannot point the
    /// URL at another resource.
    /// </summary>
    [Theory]
    [InlineData("desk@contoso.example/../me")]
    [InlineData("desk\\x@contoso.example")]
    [InlineData("desk")]
    public void AnAddressThatCouldMoveTheUrlIsRefused(string mailbox)
        => Assert.Equal(BaleError.BadArgument, Assert.Throws<BaleException>(() => GraphUrls.MailboxRoot(mailbox)).Kind);

    /// <summary>
    /// Only https to the Graph host on port 443 passes, with the host matched case-insensitively.
    /// Plain http, another port, a longer host, userinfo, a relative URL and null all fail.
    /// </summary>
    [Theory]
    [InlineData("https://graph.microsoft.com/v1.0/me/messages?$skip=10", true)]
    [InlineData("https://GRAPH.microsoft.com:443/v1.0/", true)]
    [InlineData("http://graph.microsoft.com/v1.0/", false)]
    [InlineData("https://graph.microsoft.com:8443/v1.0/", false)]
    [InlineData("https://graph.microsoft.com.contoso.example/v1.0/", false)]
    [InlineData("https://user@graph.microsoft.com/v1.0/", false)]
    [InlineData("/v1.0/me", false)]
    [InlineData(null, false)]
    public void OnlyGraphGetsAToken(string? url, bool graph) => Assert.Equal(graph, GraphUrls.IsGraph(url));
}

public class GraphMailClientTests
{
    /// <summary>Answers every request with one bale draft and keeps the addresses asked for.</summary>
    private sealed class Recorder : HttpMessageHandler
    {
        public List<string> Urls { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // AbsoluteUri keeps escapes such as %40, so the expected strings can hold them.
            Urls.Add(request.Method + " " + request.RequestUri!.AbsoluteUri);
            // Every answer is a draft with id d1, isDraft and the bale category, so
            // UpdateDraftAsync's check passes.
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent("{\"id\":\"d1\",\"isDraft\":true,\"categories\":[\"bale\"]}")
            });
        }
    }

    [Fact]
    public async Task DraftsAreWrittenInTheClientsMailbox()
    {
        var recorder = new Recorder();
        // The last argument names a shared mailbox, so every URL must sit under users/ and the
        // escaped address instead of me/.
        var client = new GraphMailClient(new HttpClient(recorder), _ => Task.FromResult("token"), "contoso", "support@contoso.example");
        await client.CreateDraftAsync(new DraftContent("Hi", "x", [], [], []));
        await client.CreateReplyDraftAsync("m1", "Yes", replyAll: false);
        await client.UpdateDraftAsync("d1", new DraftPatch("Hi", null, null, null, null));
        const string Root = "https://graph.microsoft.com/v1.0/users/support%40contoso.example/messages";
        // The update first GETs the draft's id, isDraft and categories and only then PATCHes, so
        // the recorded order is part of the test.
        Assert.Equal(["POST " + Root, "POST " + Root + "/m1/createReply", "GET " + Root + "/d1?$select=id,isDraft,categories", "PATCH " + Root + "/d1"],
            recorder.Urls);
    }
}
