namespace Bale.Core;

/// <summary>
/// Kinds of failure a command or tool can report.
/// </summary>
public enum BaleError
{
    NotRegistered,
    NoAccounts,
    UnknownAccount,
    SignInRequired,
    Graph,
    BadArgument,
    Config
}
