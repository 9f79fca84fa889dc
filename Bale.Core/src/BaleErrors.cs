using System.Net;
using System.Text.Json;

namespace Bale.Core;

/// <summary>
/// The one place a non-success Microsoft Graph response becomes a <see cref="BaleException"/>. The account alias is
/// threaded through the messages because with two mailboxes a bare "401" no longer says which account needs attention.
/// </summary>
public static partial class BaleErrors
{
    public static BaleException SignInRequired(string alias)
        => new(BaleError.SignInRequired, $"The {alias} account needs to sign in again: run `bale account add` in a terminal and pick that account.");

    public static BaleException FromGraph(HttpStatusCode status, string? body, string alias)
    {
        // Graph's OData error "code" (e.g. ErrorItemNotFound, MailboxNotEnabledForRESTAPI) is the precise
        // reason a call failed, and the only thing that lets an agent tell a wrong folder apart from a dead
        // sign-in.
        var code = ErrorCode(body);
        // Without a usable code the detail is just the number, e.g. "404"; with one it reads "404
        // ErrorItemNotFound".
        var detail = code is null ? ((int)status).ToString(System.Globalization.CultureInfo.InvariantCulture) : $"{(int)status} {code}";
        return status switch
        {
            HttpStatusCode.Unauthorized => new BaleException(BaleError.SignInRequired,
                $"Microsoft Graph no longer accepts the {alias} account's sign-in ({detail}): run `bale account add` in a terminal and pick that account.", status),
            HttpStatusCode.Forbidden => new BaleException(BaleError.Graph,
                $"Microsoft Graph refused access for the {alias} account ({detail}). Its organisation may need to grant admin consent, or the mailbox isn't shared with this account: see docs/setup.md.", status),
            HttpStatusCode.NotFound => new BaleException(BaleError.Graph,
                $"The item was not found in the {alias} mailbox ({detail}): check the id or folder.", status),
            HttpStatusCode.TooManyRequests => new BaleException(BaleError.Graph,
                $"Microsoft Graph is throttling the {alias} account ({detail}): try again in a minute.", status),
            HttpStatusCode.BadRequest => new BaleException(BaleError.BadArgument,
                $"Microsoft Graph rejected the request for the {alias} account ({detail}): check the arguments.", status),
            _ => new BaleException(BaleError.Graph, $"Microsoft Graph returned {detail} for the {alias} account: try again later.", status),
        };
    }

    private static string? ErrorCode(string? body)
    {
        // An empty body skips parsing entirely, and the message states the status alone.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object
                && err.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
            {
                var code = c.GetString();
                // It goes into an exit-path message: keep it to a token, not free text that could smuggle multi-line junk.
                if (code is not null && CodePattern().IsMatch(code)) return code;
            }
        }
        catch (JsonException) { /* not JSON, or nothing we recognise: state the status alone */ }
        return null;
    }

    [System.Text.RegularExpressions.GeneratedRegex("\\A[A-Za-z][A-Za-z0-9_.]{0,63}\\z")]
    private static partial System.Text.RegularExpressions.Regex CodePattern();
}
