/*
 * Turns Microsoft Graph mail JSON into mail records: folder pages, message pages, single messages,
 * threads and attachment lists. Page parsers send each array element that has an id through a
 * per-item callback. Summary builds the header fields, and Message adds Cc, Bcc, the Internet
 * message id and a cleaned body. Text fields pass through MailText.Clean with a length cap. Each
 * public method parses its own JsonDocument from raw response text.
 */
using System.Text.Json;

namespace Bale.Core;

/// <summary>One message with its recipients, envelope identity and cleaned body.</summary>
public sealed record MailMessage(
    MailSummary Summary, IReadOnlyList<MailAddress> Cc, string? InternetMessageId,
    string Body, bool BodyTruncated, int BodyLength, IReadOnlyList<MailAddress>? Bcc = null);

/// <summary>One attachment's metadata.</summary>
public sealed record MailAttachment(
    string? Id, string Name, string ContentType, long Size, bool IsInline, string Kind);

/// <summary>
/// Parses Microsoft Graph's mail JSON. <c>conversationId</c> here is Graph's own reply-chain
/// threading key. Graph's per-message body content type can be <c>html</c> or <c>text</c>;
/// every body passing through here is cleaned via <see cref="MailText.CleanBody"/>.
/// </summary>
public static class GraphMailJson
{
  /// <summary>The folders in a page's <c>value</c> array.</summary>
  public static IReadOnlyList<MailFolder> ParseFolders(string json) =>
    Page(json, e => new MailFolder(Json.Str(e, "id")!, MailText.Clean(Json.Str(e, "displayName"), 100),
      Json.Str(e, "parentFolderId"), Json.Int(e, "totalItemCount"), Json.Int(e, "unreadItemCount"),
      Json.Int(e, "childFolderCount")));

  /// <summary>
  /// Yields one summary per array element; elements without an id are dropped by Page.
  /// </summary>
  public static IReadOnlyList<MailSummary> ParseMessages(string json) => Page(json, Summary);

  public static MailMessage ParseMessage(string json, int maxBodyChars)
  {
    using var doc = JsonDocument.Parse(json);
    if (doc.RootElement.ValueKind != JsonValueKind.Object)
      throw new JsonException("A message must be a JSON object.");
    var e = doc.RootElement;
    // Unlike page items, which are skipped silently, a standalone message without an id is
    // rejected.
    if (Json.Str(e, "id") is null) throw new JsonException("The message has no id.");
    return Message(e, maxBodyChars);
  }

  /// <summary>Every message in the page, earliest-received first.</summary>
  public static IReadOnlyList<MailMessage> ParseThread(string json, int maxBodyChars) =>
    Page(json, e => Message(e, maxBodyChars)).OrderBy(m => m.Summary.Received ?? DateTimeOffset.MinValue).ToList();

  /// <summary>
  /// A blank name becomes "(no name)" and a blank type becomes application/octet-stream. Kind is
  /// matched after lowercasing, so "#microsoft.graph.FileAttachment" gives "file", and any other or
  /// missing type gives "unknown".
  /// </summary>
  public static IReadOnlyList<MailAttachment> ParseAttachments(string json) => Page(json, e => {
    var name = MailText.Clean(Json.Str(e, "name"), 200);
    var contentType = MailText.Clean(Json.Str(e, "contentType"), 100);
    return new MailAttachment(Json.Str(e, "id"),
      name.Length == 0 ? "(no name)" : name,
      contentType.Length == 0 ? "application/octet-stream" : contentType,
      Json.Long(e, "size"), Json.Bool(e, "isInline"),
      (Json.Str(e, "@odata.type") ?? "").ToLowerInvariant() switch {
        "#microsoft.graph.fileattachment" => "file",
        "#microsoft.graph.itemattachment" => "item",
        "#microsoft.graph.referenceattachment" => "reference",
        _ => "unknown",
      });
  });

  /// <summary>Whether a message is still a draft, not yet sent.</summary>
  public static bool ParseIsDraft(string json)
  {
    using var doc = JsonDocument.Parse(json);
    if (doc.RootElement.ValueKind != JsonValueKind.Object)
      throw new JsonException("A message must be a JSON object.");
    return Json.Bool(doc.RootElement, "isDraft");
  }

  /// <summary>The message's category labels. Empty when there are none.</summary>
  public static IReadOnlyList<string> ParseCategories(string json)
  {
    using var doc = JsonDocument.Parse(json);
    if (doc.RootElement.ValueKind != JsonValueKind.Object)
      throw new JsonException("A message must be a JSON object.");
    // A missing or non-array categories property yields an empty list, and non-string entries are
    // skipped.
    return doc.RootElement.TryGetProperty("categories", out var c) && c.ValueKind == JsonValueKind.Array
      ? c.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
      : Array.Empty<string>();
  }

  /// <summary>
  /// Returns the URL for the next page, or null on the last page.
  /// </summary>
  public static string? NextLink(string json)
  {
    using var doc = JsonDocument.Parse(json);
    return Json.Str(doc.RootElement, "@odata.nextLink");
  }

  /// <summary>
  /// A missing value property counts as an empty page, but a non-array value throws. The callback
  /// runs while the document is alive, so it must return values that do not hold on to the
  /// JsonElement.
  /// </summary>
  private static List<T> Page<T>(string json, Func<JsonElement, T> parse)
  {
    using var doc = JsonDocument.Parse(json);
    var root = doc.RootElement;
    if (root.ValueKind != JsonValueKind.Object) throw new JsonException("A Graph page must be a JSON object.");
    if (!root.TryGetProperty("value", out var value)) return [];
    if (value.ValueKind != JsonValueKind.Array) throw new JsonException("A Graph page's value must be an array.");
    var list = new List<T>();
    foreach (var e in value.EnumerateArray())
      if (Json.Str(e, "id") is not null) list.Add(parse(e));
    return list;
  }

  /// <summary>
  /// A missing conversationId becomes an empty string, and a missing from property gives a null
  /// sender. Subject and preview are capped at 300 characters.
  /// </summary>
  private static MailSummary Summary(JsonElement e) => new(Json.Str(e, "id")!, Json.Str(e, "conversationId") ?? "",
    MailText.Clean(Json.Str(e, "subject"), 300),
    e.TryGetProperty("from", out var from) ? Address(from) : null,
    Addresses(e, "toRecipients"), Received(Json.Str(e, "receivedDateTime")), Json.Bool(e, "isRead"),
    Json.Bool(e, "isDraft"), Json.Bool(e, "hasAttachments"),
    MailText.Clean(Json.Str(e, "bodyPreview"), 300), WebLink(Json.Str(e, "webLink")));

  private static MailMessage Message(JsonElement e, int maxBodyChars)
  {
    // uniqueBody wins over body whenever it is an object. With neither, the body is empty, not
    // truncated, and has length 0.
    var body = (Json.Obj(e, "uniqueBody") ?? Json.Obj(e, "body")) is { } b
      ? MailText.CleanBody(Json.Str(b, "content"), Json.Str(b, "contentType"), maxBodyChars)
      : new CleanedBody("", false, 0);
    // An empty or wholly cleaned-away id becomes null, so callers test for null only.
    var id = MailText.Clean(Json.Str(e, "internetMessageId"), 200);
    return new(Summary(e), Addresses(e, "ccRecipients"),
      id.Length == 0 ? null : id, body.Text, body.Truncated, body.OriginalLength,
      Addresses(e, "bccRecipients"));
  }

  private static List<MailAddress> Addresses(JsonElement e, string name)
  {
    var list = new List<MailAddress>();
    if (e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array)
      foreach (var recipient in v.EnumerateArray()) if (Address(recipient) is { } a) list.Add(a);
    return list;
  }

  private static MailAddress? Address(JsonElement recipient)
  {
    if (Json.Obj(recipient, "emailAddress") is not { } ea) return null;
    // The address is trimmed before cleaning and capped at 320 characters.
    var email = MailText.Clean(Json.Str(ea, "address")?.Trim(), 320);
    var name = MailText.Clean(Json.Str(ea, "name"), 100);
    if (name.Length == 0)
    {
      // With no display name, the text before '@' stands in, so "a.b@host" is named "a.b". An
      // address without '@' is used whole.
      var at = email.IndexOf('@');
      name = MailText.Clean(at >= 0 ? email[..at] : email, 100);
    }
    // A recipient with neither a name nor an address is left out of the list.
    return name.Length == 0 && email.Length == 0 ? null : new MailAddress(name, email);
  }

  /// <summary>
  /// AssumeUniversal reads an offset-less timestamp as UTC. Null or unparseable input gives null,
  /// which ParseThread sorts first through MinValue.
  /// </summary>
  private static DateTimeOffset? Received(string? value) =>
    DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
      System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;

  /// <summary>
  /// Only absolute https links are kept; relative links and any other scheme give null.
  /// </summary>
  private static string? WebLink(string? value) =>
    Uri.TryCreate(value, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps ? value : null;
}

/// <summary>The criteria for a mail search.</summary>
public sealed record MailSearch(
  string? Query, DateOnly? From, DateOnly? To, string? Folder, int Limit = 25);
