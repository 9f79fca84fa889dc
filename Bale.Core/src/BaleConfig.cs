namespace Bale.Core;

public static class BaleConfig
{
    // The public client id bale signs in with when no other is configured.
    public const string DefaultClientId = "00000000-0000-0000-0000-000000000000";
    public const string ClientIdVariable = "BALE_CLIENT_ID";
    public const string HomeVariable = "BALE_HOME";
    public const string RegistrationScript = @"tools\Register-BaleApp.ps1";

    /// <summary>
    /// The client id bale signs in with. It's a public client (no secret exists), so the id is public too:
    /// a built-in default, overridable (or switchable to the caller's own app registration)
    /// via <see cref="ClientIdVariable"/>. The registration doc + script remain the override path.
    /// </summary>
    public static string ClientId(string? environmentValue)
    {
        // Trimming the default keeps a whitespace-only constant on the same "not registered" path
        // as an empty one.
        var value = string.IsNullOrWhiteSpace(environmentValue) ? DefaultClientId.Trim() : environmentValue.Trim();
        if (value.Length == 0)
            throw new BaleException(BaleError.NotRegistered,
                $"bale has no Entra app registration yet. Run {RegistrationScript} (see docs/setup.md), then set {ClientIdVariable} to the client id it prints.");
        // A non-GUID value is rejected here, so sign-in never sends free text as the client id.
        if (!Guid.TryParse(value, out _))
            throw new BaleException(BaleError.NotRegistered,
                $"{ClientIdVariable} must be the bale app's client id (a GUID), not \"{MailText.Clean(value, 60)}\". See docs/setup.md.");
        return value;
    }

    /// <summary>
    /// Where the cache and accounts.json live. <see cref="HomeVariable"/> overrides the default (<c>%USERPROFILE%\.bale</c>),
    /// chiefly for tests and for an unpackaged install.
    /// </summary>
    public static string Home(string? baleHomeValue, string userProfile)
        => string.IsNullOrWhiteSpace(baleHomeValue) ? Path.Combine(userProfile, ".bale") : baleHomeValue.Trim();

    /// <summary>
    /// The shared scope set differs from ScopesWithoutShared only by Mail.Read.Shared; keep the two
    /// lists in step.
    /// </summary>
    public static readonly IReadOnlyList<string> Scopes =
    [
        "User.Read",
        "Mail.Read",
        "Mail.ReadWrite",
        "Mail.Read.Shared",
        "MailboxSettings.Read",
    ];

    /// The scopes for an account that doesn't want shared mailboxes: Mail.Read.Shared isn't consented,
    /// so it never appears in that account's token requests or its cache.
    public static readonly IReadOnlyList<string> ScopesWithoutShared =
    [
        "User.Read",
        "Mail.Read",
        "Mail.ReadWrite",
        "MailboxSettings.Read",
    ];
}
