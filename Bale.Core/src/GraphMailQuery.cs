using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text.Json;

namespace Bale.Core;

/// <summary>Builds mail query strings. Nothing here touches the network.</summary>
public static class GraphMailQuery
{
    public const string SummarySelect =
        "id,conversationId,subject,from,toRecipients,receivedDateTime,isRead,isDraft,hasAttachments,bodyPreview,webLink";
    public const string MessageSelect = SummarySelect + ",ccRecipients,internetMessageId,body";
    public const string ThreadSelect = SummarySelect + ",ccRecipients,internetMessageId,uniqueBody";
    public const string FolderSelect =
        "id,displayName,parentFolderId,totalItemCount,unreadItemCount,childFolderCount";
    public const string AttachmentSelect = "id,name,contentType,size,isInline";

    /// <summary>The most messages one search asks for.</summary>
    public const int MaxLimit = 100;

    /// <summary>The largest <c>$top</c> one request asks for.</summary>
    public const int MaxPageSize = 50;

    public static string Search(MailSearch search, string root)
    {
        // Either date may be absent; they are compared only when both are given, and an equal pair
        // is one whole day.
        if (search.From is { } from && search.To is { } to && from > to)
        {
            throw new BaleException(BaleError.BadArgument, "The from date is after the to date.");
        }
        if (search.Limit < 1)
        {
            throw new BaleException(BaleError.BadArgument, "limit must be at least 1.");
        }
        var top = Math.Min(search.Limit, MaxLimit);

        var path = string.IsNullOrWhiteSpace(search.Folder)
            ? root + "messages"
            : root + "mailFolders/" + Uri.EscapeDataString(search.Folder.Trim()) + "/messages";

        var query = new List<string>();
        // Quotes and backslashes are removed so the words can't close the quoting added below; an
        // input that is only quotes leaves terms empty and falls through to $filter.
        var terms = MailText.Clean(search.Query, 500).Replace("\"", "").Replace("\\", "").Trim();

        if (terms.Length > 0)
        {
            // Quoted once, and the quotes are stripped from the words above. Quoting is
            // what keeps a sender's question mark from being read as search syntax.
            if (search.From is { } a)
            {
                terms += " AND received>=" + Day(a);
            }
            if (search.To is { } z)
            {
                // The upper date is inclusive, so the bound is the start of the next day: To =
                // 2024-03-05 becomes received<2024-03-06.
                terms += " AND received<" + Day(z.AddDays(1));
            }
            query.Add("$search=" + Uri.EscapeDataString("\"" + terms + "\""));
            // No $orderby here: Graph refuses to combine it with $search.
        }
        else
        {
            var filter = new List<string>();
            if (search.From is { } a)
            {
                filter.Add("receivedDateTime ge " + Day(a) + "T00:00:00Z");
            }
            if (search.To is { } z)
            {
                // "lt" against the next midnight keeps the whole of the last day, just as the
                // $search form does.
                filter.Add("receivedDateTime lt " + Day(z.AddDays(1)) + "T00:00:00Z");
            }
            if (filter.Count > 0)
            {
                query.Add("$filter=" + Uri.EscapeDataString(string.Join(" and ", filter)));
            }
            // Newest first applies only on this branch, since $search results can't be ordered.
            query.Add("$orderby=" + Uri.EscapeDataString("receivedDateTime desc"));
        }

        // Example: Limit 80 gives top 80, then $top=50.
        query.Add("$top=" + Math.Min(top, MaxPageSize).ToString(CultureInfo.InvariantCulture));
        query.Add("$select=" + SummarySelect);
        return path + "?" + string.Join("&", query);
    }

    /// <summary>Every message in one conversation.</summary>
    public static string Thread(string conversationId, string root)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            throw new BaleException(BaleError.BadArgument, "conversation_id is empty.");
        }
        // An OData string literal escapes a quote by doubling it.
        var filter = "conversationId eq '" + conversationId.Replace("'", "''") + "'";
        // Only the first 50 messages of a conversation are asked for.
        return $"{root}messages?$filter={Uri.EscapeDataString(filter)}&$top=50&$select={ThreadSelect}";
    }

    // A calendar date, so no time and no zone: yyyy-MM-dd in everyone's country.
    private static string Day(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

/// <summary>Builds the JSON Graph reads when mail is changed.</summary>
public static class GraphDraftJson
{
    /// <summary>The largest recipient list one message is allowed to have.</summary>
    public const int MaxRecipients = 100;

    /// <summary>The largest body one message will carry.</summary>
    public const int MaxBody = 100_000;

    /// <summary>Tags every message bale composes, so anyone can tell which ones we wrote.</summary>
    public const string DraftCategory = "bale";

    public static string NewDraft(DraftContent draft)
    {
        // Every address is parsed before any JSON is written, so one bad entry fails the whole
        // call and nothing is produced.
        var (to, cc, bcc) = (Recipients(draft.To), Recipients(draft.Cc), Recipients(draft.Bcc));
        // The limit covers To, Cc and Bcc together, not each list on its own.
        CheckCount(to.Count + cc.Count + bcc.Count);
        CheckBody(draft.Body);
        return Write(w =>
        {
            w.WriteString("subject", (draft.Subject ?? "").Trim());
            WriteBody(w, draft.Body ?? "");
            WriteCategories(w);
            // Empty lists are left out of a new draft rather than sent as empty arrays.
            if (to.Count > 0) WriteRecipients(w, "toRecipients", to);
            if (cc.Count > 0) WriteRecipients(w, "ccRecipients", cc);
            if (bcc.Count > 0) WriteRecipients(w, "bccRecipients", bcc);
        });
    }

    public static string Patch(DraftPatch patch)
    {
        // A patch with every field null would be an empty object, so it is refused.
        if (patch.Subject is null && patch.Body is null && patch.To is null
            && patch.Cc is null && patch.Bcc is null)
        {
            throw new BaleException(BaleError.BadArgument,
                "Nothing to change: give a subject, body or recipients.");
        }
        // Null means leave the field as it is; an empty list is still written and clears that
        // field on the draft.
        var to = patch.To is null ? null : Recipients(patch.To);
        var cc = patch.Cc is null ? null : Recipients(patch.Cc);
        var bcc = patch.Bcc is null ? null : Recipients(patch.Bcc);
        // Only the lists this patch replaces are counted, so recipients the draft already has
        // don't count here.
        CheckCount((to?.Count ?? 0) + (cc?.Count ?? 0) + (bcc?.Count ?? 0));
        if (patch.Body is not null)
        {
            CheckBody(patch.Body);
        }
        return Write(w =>
        {
            if (patch.Subject is not null)
            {
                w.WriteString("subject", patch.Subject.Trim());
            }
            if (patch.Body is not null)
            {
                WriteBody(w, patch.Body);
            }
            if (to is not null)
            {
                WriteRecipients(w, "toRecipients", to);
            }
            if (cc is not null)
            {
                WriteRecipients(w, "ccRecipients", cc);
            }
            if (bcc is not null)
            {
                WriteRecipients(w, "bccRecipients", bcc);
            }
        });
    }

    /// <summary>The body of a reply request. The comment goes in as HTML.</summary>
    public static string Reply(string comment)
    {
        var text = comment ?? "";
        // The limit is checked on the text before encoding; the HTML sent can be longer than
        // MaxBody.
        CheckBody(text);
        // This HTML is what the recipient sees, so it's HTML-encoded.
        var html = WebUtility.HtmlEncode(text)
            .Replace("\r\n", "<br>").Replace("\r", "<br>").Replace("\n", "<br>");
        return Write(w =>
        {
            w.WriteString("comment", html);
            w.WriteStartObject("message");
            // The reply message gets the same category as drafts, so replies are tagged too.
            WriteCategories(w);
            w.WriteEndObject();
        });
    }

    private static void WriteCategories(Utf8JsonWriter w)
    {
        w.WriteStartArray("categories");
        w.WriteStringValue(DraftCategory);
        w.WriteEndArray();
    }

    private static List<string> Recipients(IReadOnlyList<string> addresses)
    {
        var result = new List<string>();
        // A null list counts as empty; a null entry becomes "" and fails the address check.
        foreach (var item in addresses ?? [])
        {
            var address = (item ?? "").Trim();
            // One plain address per entry. MailAddress is deliberately lenient - it accepts
            // display names and folded lines - so requiring it to survive the round trip
            // unchanged is what rejects those instead.
            if (!System.Net.Mail.MailAddress.TryCreate(address, out var parsed) || parsed.Address != address)
            {
                throw new BaleException(BaleError.BadArgument, $"\"{MailText.Clean(address, 100)}\" isn't a plain email address.");
            }
            result.Add(address);
        }
        return result;
    }

    private static void CheckCount(int count)
    {
        if (count > MaxRecipients)
        {
            throw new BaleException(BaleError.BadArgument, $"A draft can have at most {MaxRecipients} recipients.");
        }
    }

    private static void CheckBody(string? body)
    {
        if ((body?.Length ?? 0) > MaxBody)
        {
            throw new BaleException(BaleError.BadArgument, $"The body is longer than {MaxBody} characters.");
        }
    }

    private static void WriteBody(Utf8JsonWriter w, string body)
    {
        w.WriteStartObject("body");
        // Bodies go as plain text, so Graph shows them as given and doesn't render them as HTML.
        w.WriteString("contentType", "Text");
        w.WriteString("content", body);
        w.WriteEndObject();
    }

    private static void WriteRecipients(Utf8JsonWriter w, string name, List<string> addresses)
    {
        w.WriteStartArray(name);
        foreach (var address in addresses)
        {
            w.WriteStartObject();
            w.WriteStartObject("emailAddress");
            w.WriteString("address", address);
            w.WriteEndObject();
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    private static string Write(Action<Utf8JsonWriter> body)
    {
        using var stream = new MemoryStream();
        // The writer has to be disposed, which flushes it, before the stream is read; otherwise
        // the buffer can be incomplete.
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }
}
