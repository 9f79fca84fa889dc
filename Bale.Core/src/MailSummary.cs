namespace Bale.Core;

/// <summary>A person or address on a message.</summary>
public sealed record MailAddress(string? Name, string? Address);

/// <summary>
/// A message in a LIST: everything except the body and the provenance header, so a day of
/// triage costs the caller tokens of list, not tokens of book.
/// </summary>
public sealed record MailSummary(
    string Id,
    string? ConversationId,
    string Subject,
    MailAddress? From,
    IReadOnlyList<MailAddress> To,
    DateTimeOffset? Received,
    bool IsRead,
    bool IsDraft,
    bool HasAttachments,
    string? Preview,
    string? WebLink);
