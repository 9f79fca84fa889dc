using System.Text.Json;

namespace Bale.Core;

/// <summary>
/// Outlook personal accounts are tenant 9188040d-6c67-4c5b-b112-36a304b66dad;
/// work accounts are any other tenant id. OData URLs must use the account id as-is.
/// </summary>
public sealed record BaleAccount(string Alias, string AccountId, string Username, bool SharedMailboxes = true)
{
    /// <summary>
    /// The tenant id is compared as the text after the last '.', so an account id without a dot is
    /// never personal.
    /// </summary>
    private const string PersonalTenant = "9188040d-6c67-4c5b-b112-36a304b66dad";
    public bool IsPersonal
    {
        get
        {
            // A null AccountId gives -1 here and the property is false, rather than throwing.
            var dot = AccountId?.LastIndexOf('.') ?? -1;
            return dot >= 0 && string.Equals(AccountId.Substring(dot + 1), PersonalTenant, StringComparison.OrdinalIgnoreCase);
        }
    }
}

/// <summary>
/// Reads and writes accounts.json. A missing file is a normal first-run state: <see cref="Load"/> returns <c>[]</c>.
/// A corrupt file is a fault, not an empty state, because every caller's next move is to sign in again and overwrite it.
/// </summary>
public sealed class AccountStore
{
    private readonly string _path;
    public AccountStore(string path) => _path = path;

    /// <summary>
    /// The signed-in accounts, in file order. Throws <see cref="BaleError.Config"/> when the file exists
    /// but can't be read as accounts.
    /// </summary>
    public IReadOnlyList<BaleAccount> Load()
    {
        // Only a missing file means "no accounts"; an existing but empty file fails to parse and
        // is reported as damaged.
        if (!File.Exists(_path)) return Array.Empty<BaleAccount>();
        var text = File.ReadAllText(_path);
        JsonDocument doc;
        try { doc = JsonDocument.Parse(text); }
        catch (JsonException) { throw Damaged("it isn't valid JSON"); }
        // The document is disposed on every path, including the Damaged throws inside the loop.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("accounts", out var list) || list.ValueKind != JsonValueKind.Array)
                throw Damaged("it has no accounts list");
            var accounts = new List<BaleAccount>();
            foreach (var item in list.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) throw Damaged("an account entry isn't an object");
                var alias = Json.Str(item, "alias");
                var accountId = Json.Str(item, "accountId");
                // Username may be absent and becomes "", but alias and account id are required
                // because aliases name files and ids address Graph.
                if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(accountId)) throw Damaged("an account has no alias or account id");
                if (!AccountAliases.IsValid(alias)) throw Damaged($"\"{MailText.Clean(alias, 40)}\" isn't a valid alias");
                // A duplicate alias is a fault, not a skip: both entries would share one
                // tokens/<alias>.bin. The check is O(n²), which is fine for a handful of accounts.
                if (accounts.Any(a => string.Equals(a.Alias, alias, StringComparison.OrdinalIgnoreCase)))
                    throw Damaged($"two accounts are called \"{alias}\"");
                // Only an explicit false turns shared mailboxes off; a missing or mistyped field
                // keeps the default of true.
                accounts.Add(new BaleAccount(alias, accountId, Json.Str(item, "username") ?? "",
                    !item.TryGetProperty("sharedMailboxes", out var shared) || shared.ValueKind != JsonValueKind.False));
            }
            return accounts;
        }
    }

    /// <summary>
    /// Writes the list in the caller's order (which is the file's order). Never leaves a half-written
    /// accounts.json: the new text goes to a temporary file and only then replaces the old one,
    /// because a token cache that doesn't match accounts.json silently kills every account after it at the next start.
    /// </summary>
    public void Save(IReadOnlyList<BaleAccount> accounts)
    {
        var full = Path.GetFullPath(_path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // A unique temp name per save means two concurrent saves never write the same temp file;
        // the last Move wins.
        var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = File.Create(temp))
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteNumber("version", 1);
            w.WriteStartArray("accounts");
            foreach (var account in accounts)
            {
                w.WriteStartObject();
                w.WriteString("alias", account.Alias);
                w.WriteString("accountId", account.AccountId);
                w.WriteString("username", account.Username);
                w.WriteBoolean("sharedMailboxes", account.SharedMailboxes);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        // The writer and stream are disposed above, so the text is flushed before the replace; a
        // crash before here leaves the old file whole.
        File.Move(temp, full, overwrite: true);
    }

    private BaleException Damaged(string why)
        => new(BaleError.Config, $"{_path} is damaged ({why}): fix it, or delete it and run `bale account add` for each mailbox again.");
}

/// <summary>
/// An account's shortcut name: what you see when choosing an account (<c>bale account list</c>, the account argument, Select-BaleAccount),
/// and what it's called on disk (tokens/&lt;alias&gt;.bin, and the cache directory for accounts.json entries
/// written before the token records carried their account id). So: short,
/// <c>^[a-z0-9][a-z0-9-]{0,31}$</c>, distinct ignoring case.
/// </summary>
public static partial class AccountAliases
{
    public const int MaxLength = 32;

    /// The alias to suggest for a new account: "outlook" for a personal account, the mailbox's domain for a work account,
    /// with a number appended while it's taken. The user can pick something else.
    public static string Suggest(string username, bool isPersonal, IEnumerable<string> taken)
    {
        var alias = isPersonal ? "outlook" : FromDomain(username);
        // Truncation can leave a trailing '-', which still matches the alias pattern.
        if (alias.Length > MaxLength) alias = alias[..MaxLength];
        var used = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
        if (!used.Contains(alias)) return alias;
        // This always ends: at most taken.Count + 1 suffixes can collide. For example, with
        // "contoso" and "contoso2" taken, the result is "contoso3". A 31-character alias with
        // suffix "10" is cut to 30 characters first, giving 32.
        for (var n = 2; ; n++)
        {
            var suffix = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var candidate = alias.Length + suffix.Length > MaxLength ? alias[..(MaxLength - suffix.Length)] : alias;
            if (!used.Contains(candidate + suffix)) return candidate + suffix;
        }
    }

    /// "someone@contoso.com" => "contoso"; "someone@poweredbytrimit.com" => "seldavik"
    /// ("poweredby" is the mail system's name, not the employer's). Letters and digits only, so it's already a valid alias.
    private static string FromDomain(string username)
    {
        var at = username?.LastIndexOf('@') ?? -1;
        var domain = at < 0 ? "" : username[(at + 1)..].Trim().ToLowerInvariant();
        if (domain.Length == 0) return "account";
        var word = new string(domain.Split('.')[0].Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9').ToArray());
        // The length check keeps a bare "poweredby" domain as it is, instead of emptying it.
        if (word.StartsWith("poweredby", StringComparison.Ordinal) && word.Length > "poweredby".Length) word = word["poweredby".Length..];
        return word.Length == 0 ? "account" : word;
    }

    /// <summary>
    /// Trimmed and lower-cased, which is how an alias is stored and compared.
    /// </summary>
    public static string Normalise(string? alias) => (alias ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// The pattern is lower-case only, so stored aliases must already be lower-cased (see
    /// Normalise), while lookups elsewhere ignore case. \A and \z, unlike $, reject a trailing
    /// newline.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\\A[a-z0-9][a-z0-9-]{0,31}\\z")]
    private static partial System.Text.RegularExpressions.Regex AliasPattern();
    public static bool IsValid(string? alias) => alias != null && AliasPattern().IsMatch(alias);
}

/// <summary>
/// Resolves the account argument of a command to accounts (by alias, or by the mailbox username).
/// Every failure is a <see cref="BaleError.UnknownAccount"/>, <see cref="BaleError.NoAccounts"/>,
/// or <see cref="BaleError.BadArgument"/> exception: nothing here exits the process.
/// </summary>
public static class AccountSelector
{
    /// The single account a command acts on. When <paramref name="account"/> is empty, that's the only signed-in account,
    /// or a <see cref="BaleError.BadArgument"/> that lists the aliases when there are several.
    public static BaleAccount Single(IReadOnlyList<BaleAccount> accounts, string? account)
    {
        if (accounts.Count == 0) throw NoAccounts();
        if (string.IsNullOrWhiteSpace(account))
        {
            if (accounts.Count != 1)
                throw new BaleException(BaleError.BadArgument, $"Say which account: {Aliases(accounts)}.");
            return accounts[0];
        }
        return Named(accounts, account);
    }

    /// The account(s) a query reads: every signed-in account (in accounts.json order) when <paramref name="account"/>
    /// is empty, just the named one otherwise.
    public static IReadOnlyList<BaleAccount> Many(IReadOnlyList<BaleAccount> accounts, string? account)
    {
        if (accounts.Count == 0) throw NoAccounts();
        // The result is a copy, so a caller that changes it never touches the loaded list.
        return string.IsNullOrWhiteSpace(account) ? accounts.ToList() : [Named(accounts, account)];
    }

    private static BaleAccount Named(IReadOnlyList<BaleAccount> accounts, string account)
    {
        var wanted = account.Trim();
        // An alias match wins over a username match, even when another account's username equals
        // the text.
        return accounts.FirstOrDefault(a => string.Equals(a.Alias, wanted, StringComparison.OrdinalIgnoreCase))
            ?? accounts.FirstOrDefault(a => string.Equals(a.Username, wanted, StringComparison.OrdinalIgnoreCase))
            ?? throw new BaleException(BaleError.UnknownAccount,
                $"No account is called \"{MailText.Clean(wanted, 100)}\". The accounts are: {Aliases(accounts)}.");
    }

    private static string Aliases(IReadOnlyList<BaleAccount> accounts)
        => string.Join(", ", accounts.Select(a => a.Alias));

    private static BaleException NoAccounts() => new(BaleError.NoAccounts, "No mailboxes are signed in: run `bale account add` in a terminal.");
}
