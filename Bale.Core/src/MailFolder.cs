namespace Bale.Core;

/// <summary>
/// A mail folder. The well-known ones ("inbox", "drafts", "sentitems", ...) are usable as
/// their BARE NAME in every URL: Graph resolves the alias, so no discovery round trip.
/// </summary>
public sealed record MailFolder(
    string Id,
    string Name,
    string? ParentId,
    int TotalCount,
    int UnreadCount,
    int ChildFolderCount);
