// The Microsoft Graph half of the cloud stand-in (see Program.cs): only the mail calls that bale's GraphMailClient
// makes under https://graph.microsoft.com/v1.0/, for me/ and users/{address}/, over the mailboxes in data.json.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Primitives;

namespace CloudStandIn;

public static class Graph
{
    public static void Map(WebApplication app, Cloud cloud)
    {
        var me = app.MapGroup("/v1.0/me");
        foreach (var mailbox in new[] { me, app.MapGroup("/v1.0/users/{address}") })
        {
            mailbox.AddEndpointFilter(async (context, next) => Authorise(cloud, context.HttpContext) ?? await next(context));
            mailbox.MapGet("/mailFolders", (HttpContext http) => Folders(http, null));
            mailbox.MapGet("/mailFolders/{id}/childFolders", (HttpContext http, string id) => Folders(http, id));
            mailbox.MapGet("/messages", (HttpContext http) => Messages(http, null));
            mailbox.MapGet("/mailFolders/{id}/messages", (HttpContext http, string id) => Messages(http, id));
            mailbox.MapGet("/messages/{id}", (HttpContext http, string id) =>
                WithMessage(http, id, (box, message) => Results.Json(View(box, message, http.Request.Query["$select"]))));
            mailbox.MapGet("/messages/{id}/attachments", (HttpContext http, string id) =>
                WithMessage(http, id, (_, message) => Page(http.Request, (message["attachments"]?.AsArray() ?? []).ToList(), a => a!.DeepClone())));
        }

        // Drafts, in the signed-in user's own mailbox only: a new one, a reply, and a change to one.
        me.MapPost("/messages", async (HttpContext http) =>
        {
            var draft = (await JsonNode.ParseAsync(http.Request.Body))!.AsObject();
            return Draft(Mailbox(http), draft);
        });
        foreach (var verb in new[] { "createReply", "createReplyAll" })
            me.MapPost("/messages/{id}/" + verb, async (HttpContext http, string id) =>
            {
                var request = (await JsonNode.ParseAsync(http.Request.Body))!.AsObject();
                return WithMessage(http, id, (box, original) => Draft(box, Reply(box, original, request, verb == "createReplyAll")));
            });
        me.MapPatch("/messages/{id}", async (HttpContext http, string id) =>
        {
            var changes = (await JsonNode.ParseAsync(http.Request.Body))!.AsObject();
            return WithMessage(http, id, (box, message) =>
            {
                foreach (var (name, value) in changes) message[name] = value?.DeepClone();
                return Results.Json(View(box, message, default));
            });
        });
    }

    /// <summary>A new draft in the Drafts folder, with its own id and (unless it replies) conversation.</summary>
    private static IResult Draft(User box, JsonObject draft)
    {
        var id = "draft-" + Guid.NewGuid().ToString("N");
        draft["id"] = id;
        draft["conversationId"] ??= "conv-" + id;
        draft["parentFolderId"] = box.Folder("drafts")!.Id;
        draft["from"] = Cloud.Person($"{box.Name} <{box.Address}>");
        draft["receivedDateTime"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        draft["isDraft"] = true;
        draft["isRead"] = true;
        lock (box.Messages)
        {
            box.Messages.Add(draft);
            return Results.Json(View(box, draft, default), statusCode: 201);
        }
    }

    /// <summary>A reply to the original's sender (and, for all, its other recipients less the user), with the
    /// comment above the quoted original, in the original's conversation.</summary>
    private static JsonObject Reply(User box, JsonObject original, JsonObject request, bool all)
    {
        bool NotMe(JsonNode? person) => !string.Equals((string?)person?["emailAddress"]?["address"], box.Address, StringComparison.OrdinalIgnoreCase);
        JsonArray People(params IEnumerable<JsonNode?> people) => new(people.Where(NotMe).Select(p => p!.DeepClone()).ToArray());
        var quoted = (string?)original["body"]?["contentType"] == "html"
            ? (string?)original["body"]?["content"]
            : WebUtility.HtmlEncode((string?)original["body"]?["content"]).Replace("\n", "<br>");
        var sender = original["from"]?["emailAddress"];
        return new JsonObject
        {
            ["subject"] = "RE: " + original["subject"],
            ["conversationId"] = original["conversationId"]?.DeepClone(),
            ["toRecipients"] = People(all ? [original["from"], .. original["toRecipients"]?.AsArray() ?? []] : [original["from"]]),
            ["ccRecipients"] = People(all ? original["ccRecipients"]?.AsArray() ?? [] : []),
            ["categories"] = request["message"]?["categories"]?.DeepClone() ?? new JsonArray(),
            ["body"] = new JsonObject
            {
                ["contentType"] = "html",
                ["content"] = $"<div>{request["comment"]}</div><hr><div>From: {WebUtility.HtmlEncode($"{sender?["name"]} <{sender?["address"]}>")}<br>"
                    + $"Sent: {original["receivedDateTime"]}<br>Subject: {WebUtility.HtmlEncode((string?)original["subject"])}</div>{quoted}",
            },
        };
    }

    /// <summary>A token this stand-in issued, and for users/{address}/ a mailbox shared with its user and the
    /// Mail.Read.Shared scope; null when the call may go on.</summary>
    private static IResult? Authorise(Cloud cloud, HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !cloud.AccessTokens.TryGetValue(header[7..], out var grant)
            || grant.Expires < DateTimeOffset.UtcNow)
            return Error(401, "InvalidAuthenticationToken", "Access token is empty, unknown or expired.");
        var mailbox = http.GetRouteValue("address") is string address ? cloud.Find(address) : grant.User;
        if (mailbox is null)
            return Error(404, "ErrorInvalidUser", "The requested user is invalid.");
        if (!ReferenceEquals(mailbox, grant.User)
            && !(grant.Scopes.Contains("Mail.Read.Shared", StringComparer.OrdinalIgnoreCase) && mailbox.SharedWith.Contains(grant.User.Address, StringComparer.OrdinalIgnoreCase)))
            return Error(403, "ErrorAccessDenied", "Access is denied. Check credentials and try again.");
        http.Items["mailbox"] = mailbox;
        return null;
    }

    private static User Mailbox(HttpContext http) => (User)http.Items["mailbox"]!;

    /// <summary>
    /// The error body holds only code and message. Graph's own error also carries an innerError
    /// with request ids and a date.
    /// </summary>
    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    private static IResult NotFound() => Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");

    private static IResult Folders(HttpContext http, string? parent)
    {
        var box = Mailbox(http);
        var under = parent is null ? null : box.Folder(parent);
        if (parent is not null && under is null) return NotFound();
        lock (box.Messages)
        {
            return Page(http.Request, box.Folders.Where(f => f.ParentFolderId == under?.Id).ToList(), f =>
            {
                var held = box.Messages.Where(m => (string?)m["parentFolderId"] == f.Id).ToList();
                return new JsonObject
                {
                    ["id"] = f.Id, ["displayName"] = f.DisplayName, ["parentFolderId"] = f.ParentFolderId,
                    ["totalItemCount"] = held.Count, ["unreadItemCount"] = held.Count(m => (bool?)m["isRead"] != true),
                    ["childFolderCount"] = box.Folders.Count(c => c.ParentFolderId == f.Id),
                };
            });
        }
    }

    /// <summary>A folder's messages (or the whole mailbox's), newest first, narrowed by $filter and $search.</summary>
    private static IResult Messages(HttpContext http, string? folderId)
    {
        var box = Mailbox(http);
        var folder = folderId is null ? null : box.Folder(folderId);
        if (folderId is not null && folder is null) return NotFound();
        var query = http.Request.Query;
        Func<JsonObject, bool> filter, search;
        try
        {
            filter = Filter(query["$filter"]);
            search = Search(query["$search"]);
        }
        catch (FormatException ex)
        {
            return Error(400, "BadRequest", ex.Message);
        }
        lock (box.Messages)
        {
            return Page(http.Request, box.Messages
                .Where(m => folder is null || (string?)m["parentFolderId"] == folder.Id)
                .Where(filter).Where(search).OrderByDescending(Received).ToList(),
                m => View(box, m, query["$select"]));
        }
    }

    /// <summary>Answers from one message while no other call changes the mailbox.</summary>
    private static IResult WithMessage(HttpContext http, string id, Func<User, JsonObject, IResult> answer)
    {
        var box = Mailbox(http);
        lock (box.Messages)
        {
            var message = box.Messages.FirstOrDefault(m => (string?)m["id"] == id);
            return message is null ? NotFound() : answer(box, message);
        }
    }

    /// <summary>$top at a time from $skip, each made into its answer, with an absolute @odata.nextLink while more
    /// remain.</summary>
    private static IResult Page<T>(HttpRequest request, IReadOnlyList<T> items, Func<T, JsonNode> answer)
    {
        var top = int.TryParse(request.Query["$top"], out var t) ? t : 10;
        var skip = int.TryParse(request.Query["$skip"], out var s) ? s : 0;
        var page = new JsonObject { ["value"] = new JsonArray(items.Skip(skip).Take(top).Select(answer).ToArray()) };
        if (skip + top < items.Count)
        {
            var next = request.Query.Where(p => p.Key != "$skip").Append(new("$skip", (skip + top).ToString(CultureInfo.InvariantCulture)));
            page["@odata.nextLink"] = "https://graph.microsoft.com" + request.Path + QueryString.Create(next);
        }
        return Results.Json(page);
    }

    /// <summary>A message as Graph answers it: what the data holds, with what Graph works out added.</summary>
    private static JsonObject View(User box, JsonObject message, StringValues select)
    {
        // Every stored property comes back whatever $select names; $select only decides whether
        // uniqueBody is added. Graph returns just the selected properties.
        var view = message.DeepClone().AsObject();
        var id = (string)message["id"]!;
        view.Remove("attachments");
        view.Remove("uniqueBody");
        if (select.ToString().Contains("uniqueBody", StringComparison.Ordinal))
            view["uniqueBody"] = (message["uniqueBody"] ?? message["body"])?.DeepClone();
        view["isDraft"] = (bool?)message["isDraft"] ?? false;
        view["hasAttachments"] = message["attachments"] is JsonArray { Count: > 0 };
        var text = Text(message);
        view["bodyPreview"] = text.Length > 255 ? text[..255] : text;
        view["webLink"] = "https://outlook.office365.com/owa/?ItemID=" + Uri.EscapeDataString(id);
        // The id is built from the message id and the mailbox's domain. Graph gives the message's
        // own Message-ID header.
        view["internetMessageId"] = $"<{id}@{box.Address.Split('@')[1]}>";
        return view;
    }

    private static DateTimeOffset Received(JsonObject message) =>
        DateTimeOffset.Parse((string?)message["receivedDateTime"] ?? "2000-01-01T00:00:00Z", CultureInfo.InvariantCulture);

    /// <summary>The body as one line of plain text.</summary>
    private static string Text(JsonObject message)
    {
        var content = (string?)message["body"]?["content"] ?? "";
        if ((string?)message["body"]?["contentType"] == "html")
            content = WebUtility.HtmlDecode(Regex.Replace(content, @"(?s)<(style|script)\b.*?</\1>|<[^>]*>", " "));
        return Regex.Replace(content, @"\s+", " ").Trim();
    }

    private static string Sender(JsonObject message) =>
        $"{message["from"]?["emailAddress"]?["name"]} {message["from"]?["emailAddress"]?["address"]}";

    /// <summary>$filter: receivedDateTime ge/lt a time and conversationId eq a string, joined by and.</summary>
    private static Func<JsonObject, bool> Filter(string? filter)
    {
        var tests = new List<Func<JsonObject, bool>>();
        // A clause outside these gives 400 here. Graph accepts many more properties and operators,
        // such as isRead eq false.
        foreach (var clause in string.IsNullOrEmpty(filter) ? [] : Regex.Split(filter, " and ", RegexOptions.IgnoreCase))
        {
            var date = Regex.Match(clause, @"^receivedDateTime (ge|lt) (\S+)$");
            var conversation = Regex.Match(clause, "^conversationId eq '((?:[^']|'')*)'$");
            if (date.Success)
            {
                var bound = DateTimeOffset.Parse(date.Groups[2].Value, CultureInfo.InvariantCulture);
                tests.Add(date.Groups[1].Value == "ge" ? m => Received(m) >= bound : m => Received(m) < bound);
            }
            else if (conversation.Success)
            {
                var id = conversation.Groups[1].Value.Replace("''", "'");
                tests.Add(m => (string?)m["conversationId"] == id);
            }
            else throw new FormatException($"Invalid filter clause: {clause}");
        }
        return m => tests.All(test => test(m));
    }

    /// <summary>$search, quoted KQL: plain words (in the subject, body or sender), from:, subject:, received&gt;= and
    /// received&lt; a day, and AND.</summary>
    private static Func<JsonObject, bool> Search(string? search)
    {
        var tests = new List<Func<JsonObject, bool>>();
        if (!string.IsNullOrEmpty(search))
        {
            if (search.Length < 2 || search[0] != '"' || search[^1] != '"') throw new FormatException("$search must be quoted.");
            foreach (var word in search[1..^1].Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w != "AND"))
            {
                var property = Regex.Match(word, "^(from|subject):(.+)$", RegexOptions.IgnoreCase);
                var day = Regex.Match(word, @"^received(>=|<)(\d{4}-\d{2}-\d{2})$", RegexOptions.IgnoreCase);
                if (property.Success)
                {
                    var value = property.Groups[2].Value;
                    var from = property.Groups[1].Value.Equals("from", StringComparison.OrdinalIgnoreCase);
                    tests.Add(m => Has(from ? Sender(m) : (string?)m["subject"], value));
                }
                else if (day.Success)
                {
                    var bound = DateOnly.ParseExact(day.Groups[2].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    var atLeast = day.Groups[1].Value == ">=";
                    tests.Add(m => DateOnly.FromDateTime(Received(m).UtcDateTime) is var d && (atLeast ? d >= bound : d < bound));
                }
                else if (word.IndexOfAny([':', '<', '>', '=']) >= 0) throw new FormatException($"Invalid search term: {word}");
                else tests.Add(m => Has((string?)m["subject"], word) || Has(Sender(m), word) || Has(Text(m), word));
            }
        }
        return m => tests.All(test => test(m));
    }

    private static bool Has(string? text, string word) => text?.Contains(word, StringComparison.OrdinalIgnoreCase) == true;
}
