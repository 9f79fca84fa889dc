using System.Collections.Generic;

namespace Bale.Core;

/// <summary>New content for a draft. Every field is required: a new message has no value for "leave as it is".</summary>
public sealed record DraftContent(
    string Subject,
    string Body,
    IReadOnlyList<string> To,
    IReadOnlyList<string> Cc,
    IReadOnlyList<string> Bcc);

/// <summary>
/// What to change about a draft that already exists. Unlike <see cref="DraftContent"/>,
/// every field here can be absent: a field left null is left as it is on the draft.
/// </summary>
public sealed record DraftPatch(
    string? Subject = null,
    string? Body = null,
    IReadOnlyList<string>? To = null,
    IReadOnlyList<string>? Cc = null,
    IReadOnlyList<string>? Bcc = null);
