using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace Bale.Core;

/// <summary>
/// The Microsoft Graph mail verbs above the request layer, over a mailbox. It picks the URLs
/// and BODIES; the token comes from the caller and a failure maps to a message through
/// <see cref="BaleErrors"/>, so a mail failure reads the same as a drive failure.
/// </summary>
/// <remarks>
/// SAFETY: this client has NO send verb and never will. A tokened request may only ever go to
/// <c>https://graph.microsoft.com/</c> (see <see cref="GraphUrls.IsGraph"/>), and draft
/// CREATION and EDITING are separate code paths - draft deletion does not exist at all.
/// </remarks>
public sealed class GraphMailClient
{
    private readonly HttpClient _http;
    private readonly Func<CancellationToken, Task<string>> _getAccessToken;
    private readonly string _alias;
    private readonly string? _mailbox;

    /// <summary>
    /// The hard page cap for paged reads: above it a search has gone wrong (a filter the
    /// service kept answering but never narrowed), and the ceiling beats spinning forever.
    /// </summary>
    public const int MaxPages = 10;

    /// <summary>
    /// The longest draft body bale asks Graph to return - enough to CONFIRM a write landed,
    /// bounded so a huge draft cannot flood the caller's context.
    /// </summary>
    private const int DraftBodyChars = 2000;

    public GraphMailClient(HttpClient http, Func<CancellationToken, Task<string>> getAccessToken,
        string alias, string? mailbox = null)
    {
        _http = http;
        _getAccessToken = getAccessToken;
        _alias = alias;
        _mailbox = mailbox;
    }

    /// <summary>The folder structure: the well-known folders plus any user subfolders.</summary>
    public async Task<IReadOnlyList<MailFolder>> ListFoldersAsync(
        string? parentId = null,
        CancellationToken ct = default)
    {
        var root = GraphUrls.MailboxRoot(_mailbox);
        var first = parentId is null
            ? root + "mailFolders"
            : root + "mailFolders/" + Escape(parentId) + "/childFolders";
        // Asks for 100 folders per page; PagesAsync follows nextLinks with no stop limit, so at
        // most MaxPages pages are read.
        var url = first + "?$top=100&$select=" + GraphMailQuery.FolderSelect;
        return await PagesAsync(url, GraphMailJson.ParseFolders, null, false, ct);
    }

    /// <summary>Find mail, most recent first.</summary>
    public async Task<IReadOnlyList<MailSummary>> SearchAsync(MailSearch search, CancellationToken ct = default)
    {
        var root = GraphUrls.MailboxRoot(_mailbox);
        var url = GraphMailQuery.Search(search, root);
        // The limit is capped at 100, so a request for 250 returns at most 100; a zero or negative
        // limit makes PagesAsync stop after the first page and Take return nothing.
        var limit = Math.Min(search.Limit, GraphMailQuery.MaxLimit);
        var all = await PagesAsync(url, GraphMailJson.ParseMessages, limit, true, ct);
        // Pages arrive whole, so the list can overshoot the limit; Take trims it, e.g. limit 30
        // with pages of 25 reads two pages, 50 items, and returns 30.
        return all.Take(limit).ToList();
    }

    /// <summary>One message, whole: the full text body plus its internet Message-ID.</summary>
    public async Task<MailMessage> GetMessageAsync(string id, int maxBodyChars, CancellationToken ct = default)
    {
        var mailbox = GraphUrls.MailboxRoot(_mailbox);
        var url = mailbox + "messages/" + Escape(id) + "?$select=" + GraphMailQuery.MessageSelect;
        // The relative URL from MailboxRoot is joined to the v1.0 base here because this read
        // bypasses PagesAsync.
        var json = await SendAsync(HttpMethod.Get, GraphUrls.Root + url, null, textBodies: true, ct);
        return GraphMailJson.ParseMessage(json, maxBodyChars);
    }

    /// <summary>
    /// One conversation, OLDEST FIRST, through the whole filter vocabulary: an arc
    /// ("show this thread") is a conversation read, not a special case. Keeps the NEWEST
    /// <paramref name="maxMessages"/> when there are more: a deep thread's latest state is what
    /// an arc is for, and <see cref="MaxPages"/> bounds the read either way.
    /// </summary>
    public async Task<IReadOnlyList<MailMessage>> GetThreadAsync(
        string conversationId,
        int maxMessages,
        int maxBodyChars,
        CancellationToken ct = default)
    {
        var url = GraphMailQuery.Thread(conversationId, GraphUrls.MailboxRoot(_mailbox));
        var all = await PagesAsync(url, json => GraphMailJson.ParseThread(json, maxBodyChars), null, true, ct);
        // A message with no received time sorts as DateTimeOffset.MinValue, so it lands oldest and
        // is the first dropped by TakeLast when the thread is longer than maxMessages.
        return all.OrderBy(m => m.Summary.Received ?? DateTimeOffset.MinValue)
            .TakeLast(Math.Max(maxMessages, 0)).ToList();
    }

    /// <summary>A message's attachments, metadata only - never the bytes.</summary>
    public async Task<IReadOnlyList<MailAttachment>> ListAttachmentsAsync(
        string messageId,
        CancellationToken ct = default)
    {
        var url = GraphUrls.MailboxRoot(_mailbox) + "messages/" + Escape(messageId)
            + "/attachments?$select=" + GraphMailQuery.AttachmentSelect + "&$top=100";
        return await PagesAsync(url, GraphMailJson.ParseAttachments, null, false, ct);
    }

    /// <summary>
    /// Create a draft, stamped with the bale category. Nothing is sent.
    /// </summary>
    public async Task<MailMessage> CreateDraftAsync(DraftContent draft, CancellationToken ct = default)
    {
        var body = GraphDraftJson.NewDraft(draft);
        // Creation posts to the configured mailbox root, so the draft lands in the mailbox this
        // client reads.
        var json = await SendAsync(HttpMethod.Post, GraphUrls.Root + GraphUrls.MailboxRoot(_mailbox) + "messages", body, textBodies: false, ct);
        // Returned drafts are parsed with the DraftBodyChars cap, so a long body comes back cut to
        // 2000 characters.
        return GraphMailJson.ParseMessage(json, DraftBodyChars);
    }

    /// <summary>
    /// A DRAFT reply to a message, marked threading and all: the only honest way to reply,
    /// because a reply written any other way fails to thread. Nothing is sent.
    /// </summary>
    public async Task<MailMessage> CreateReplyDraftAsync(
        string messageId,
        string? comment,
        bool replyAll,
        CancellationToken ct = default)
    {
        var verb = replyAll ? "createReplyAll" : "createReply";
        // The reply is made by Graph's createReply verbs on the original message, which keeps the
        // threading headers Graph sets.
        var url = GraphUrls.Root + GraphUrls.MailboxRoot(_mailbox) + "messages/" + Escape(messageId) + "/" + verb;
        var json = await SendAsync(HttpMethod.Post, url, GraphDraftJson.Reply(comment), textBodies: false, ct);
        return GraphMailJson.ParseMessage(json, DraftBodyChars);
    }

    /// <summary>
    /// Edit a bale-owned DRAFT. bale only changes drafts it made, marked with its category:
    /// anything else is refused HERE, before the patch is sent, because a mail already sent
    /// cannot be edited and a draft a person is writing in Outlook belongs to them.
    /// The check is one cheap GET of the TARGET.
    /// </summary>
    public async Task<MailMessage> UpdateDraftAsync(
        string draftId,
        DraftPatch patch,
        CancellationToken ct = default)
    {
        // Edits address the configured mailbox root, where the draft was created.
        var url = GraphUrls.Root + GraphUrls.MailboxRoot(_mailbox) + "messages/" + Escape(draftId);
        var body = GraphDraftJson.Patch(patch);

        // The target is read without the Prefer text header because only id, isDraft and
        // categories are selected; both checks must pass before the PATCH below, so a refused edit
        // sends nothing.
        var target = await SendAsync(HttpMethod.Get,
            url + "?$select=id,isDraft,categories", null, textBodies: false, ct);
        if (!GraphMailJson.ParseIsDraft(target))
        {
            throw new BaleException(BaleError.BadArgument,
                "That message is not a draft: bale only changes drafts.");
        }
        // The category match ignores case, so "Bale" or "BALE" on a draft counts as bale-owned; a
        // draft with no categories fails here.
        if (!GraphMailJson.ParseCategories(target).Any(c => string.Equals(c, GraphDraftJson.DraftCategory, StringComparison.OrdinalIgnoreCase)))
        {
            throw new BaleException(BaleError.BadArgument,
                "bale didn't create that draft (it has no \"" + GraphDraftJson.DraftCategory
                + "\" category), so bale won't change it: ask the user to edit it in Outlook,"
                + " or create a new draft.");
        }

        var json = await SendAsync(HttpMethod.Patch, url, body, textBodies: false, ct);
        return GraphMailJson.ParseMessage(json, DraftBodyChars);
    }

    /// <summary>
    /// Follow <c>@odata.nextLink</c> until the page runs out: a mailbox is unbounded, so the
    /// caller's limit is the only honest stopping rule (plus the page cap).
    /// </summary>
    private async Task<List<T>> PagesAsync<T>(
        string firstRelative,
        Func<string, IReadOnlyList<T>> parse,
        int? stopAt,
        bool textBodies,
        CancellationToken ct)
    {
        var all = new List<T>();
        string? url = GraphUrls.Root + firstRelative;
        // With MaxPages at 10 the read stops after ten requests even if Graph still offers a
        // nextLink, so results can be silently partial.
        for (var page = 0; page < MaxPages && url is not null; page++)
        {
            var json = await SendAsync(HttpMethod.Get, url, null, textBodies, ct);
            all.AddRange(parse(json));
            // The limit is checked before the nextLink is read, so reaching it never costs an
            // extra request.
            if (stopAt is int limit && all.Count >= limit)
            {
                break;
            }
            var next = GraphMailJson.NextLink(json);
            // A nextLink that points off-graph is not followed: the token never leaves.
            url = GraphUrls.IsGraph(next) ? next : null;
        }
        return all;
    }

    /// <summary>One tokened request and its body text; throws a <see cref="BaleException"/> on failure.</summary>
    private async Task<string> SendAsync(
        HttpMethod method,
        string url,
        string? jsonBody,
        bool textBodies,
        CancellationToken ct)
    {
        // Every request, including each followed nextLink, passes this check before the token is
        // fetched, so a bad URL never triggers a token request.
        if (!GraphUrls.IsGraph(url))
        {
            throw new InvalidOperationException("bale only sends tokens to https://graph.microsoft.com/.");
        }
        var token = await _getAccessToken(ct);
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (textBodies)
        {
            // Asks Graph to return bodies as plain text instead of HTML; only reads that carry a
            // body set it.
            request.Headers.TryAddWithoutValidation("Prefer", "outlook.body-content-type=\"text\"");
        }
        if (jsonBody is not null)
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        }
        using var response = await _http.SendAsync(request, ct);
        // The body is read before the status check so the error text reaches BaleErrors.FromGraph
        // for the message mapping.
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            throw BaleErrors.FromGraph(response.StatusCode, text, _alias);
        }
        return text;
    }

    private static string Escape(string id)
    {
        // Empty or whitespace ids are refused here rather than producing a URL like messages/ that
        // would address the collection.
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new BaleException(BaleError.BadArgument, "The id is empty.");
        }
        // EscapeDataString percent-encodes characters such as '/', '+' and '=' so an id cannot
        // change the URL path.
        return Uri.EscapeDataString(id);
    }
}
