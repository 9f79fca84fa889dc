using System;

namespace Bale.Core;

/// <summary>Everything that decides whether a bearer token may be sent somewhere.</summary>
public static class GraphUrls
{
    public const string Root = "https://graph.microsoft.com/v1.0/";
    private const string Host = "graph.microsoft.com";

    /// <summary>True only for an address that could be Graph's own API.</summary>
    public static bool IsGraph(string? url) =>
        !string.IsNullOrEmpty(url)
        && Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase)
        && uri.IsDefaultPort
        && uri.UserInfo.Length == 0;

    /// <summary>
    /// Where one mailbox's calls go. A bare <c>me/</c> unless a mailbox was named, in which
    /// case the address is checked before it's put in a URI: <c>/</c>, <c>?</c> or <c>#</c>
    /// would rearrange the path or query - and the bearer token is sent with it.
    /// </summary>
    public static string MailboxRoot(string? mailbox)
    {
        if (string.IsNullOrWhiteSpace(mailbox))
        {
            // No mailbox means the signed-in user.
            return "me/";
        }
        var value = mailbox.Trim();
        // A backslash is refused along with / ? #, and an address with no @ can't be a mailbox.
        if (value.IndexOfAny(['/', '\\', '?', '#']) >= 0 || !value.Contains('@'))
        {
            throw new BaleException(BaleError.BadArgument, $"\"{MailText.Clean(value, 100)}\" isn't a mailbox address.");
        }
        // Escaping still happens after the check, so characters such as % or spaces can't change
        // the URI.
        return "users/" + Uri.EscapeDataString(value) + "/";
    }
}
