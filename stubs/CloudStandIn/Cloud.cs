// The cloud stand-in's state (see Program.cs): the people in data.json and the codes and tokens it has issued them.
// Nothing is kept on disk: a stand-in started again knows none of the tokens it gave out before.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace CloudStandIn;

public sealed class Cloud
{
    public required List<User> Users { get; init; }
    public ConcurrentDictionary<string, Grant> Codes { get; } = new();
    public ConcurrentDictionary<string, Grant> RefreshTokens { get; } = new();
    public ConcurrentDictionary<string, Grant> AccessTokens { get; } = new();

    public static Cloud Load(string path) =>
        JsonSerializer.Deserialize<Cloud>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    public User? Find(string? address) =>
        Users.FirstOrDefault(u => string.Equals(u.Address, address, StringComparison.OrdinalIgnoreCase));

    /// <summary>A new random token in <paramref name="table"/>, good for <paramref name="life"/>.</summary>
    public static string Issue(ConcurrentDictionary<string, Grant> table, User user, string[] scopes, TimeSpan life)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        table[token] = new Grant(user, scopes, DateTimeOffset.UtcNow + life);
        return token;
    }
}

/// <summary>A person who can sign in, whose organisation may refuse the shared-mailbox scope.</summary>
public sealed record User(string Address, string Name, string Id, string Tenant, bool AllowsSharedMailboxes = true);

public sealed record Grant(User User, string[] Scopes, DateTimeOffset Expires);
