using System.Net;

namespace Bale.Core;

/// <summary>
/// Every expected failure in the core library: the message is already worded for the person reading it,
/// <see cref="Kind"/> picks the exit code callers react to, and <see cref="Status"/>
/// is the HTTP status when there is one.
/// </summary>
public sealed class BaleException : Exception
{
    /// <summary>
    /// Status stays null for failures that didn't come from an HTTP response.
    /// </summary>
    public BaleException(BaleError kind, string message, HttpStatusCode? status = null) : base(message)
    {
        Kind = kind;
        Status = status;
    }

    public BaleError Kind { get; }
    public HttpStatusCode? Status { get; }
}
