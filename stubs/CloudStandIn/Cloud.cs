// The cloud stand-in's state (see Program.cs): the people and mailboxes in data.json and the codes and tokens it has
// issued them. Nothing is kept on disk: a stand-in started again knows none of the tokens it gave out before.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CloudStandIn;

public sealed class Cloud
{
    public required List<User> Users { get; init; }
    public ConcurrentDictionary<string, Grant> Codes { get; } = new();
    public ConcurrentDictionary<string, Grant> RefreshTokens { get; } = new();
    public ConcurrentDictionary<string, Grant> AccessTokens { get; } = new();

    /// <summary>
    /// The data file writes people as "Name &lt;address&gt;", and a message with "repeat": n stands for n messages a
    /// day apart; both become Graph's own shape here.
    /// </summary>
    public static Cloud Load(string path)
    {
        var cloud = JsonSerializer.Deserialize<Cloud>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        foreach (var user in cloud.Users)
        {
            foreach (var message in user.Messages.ToList())
            {
                if (message["from"] is JsonValue from) message["from"] = Person((string)from!);
                foreach (var key in new[] { "toRecipients", "ccRecipients" })
                    if (message[key] is JsonArray people) message[key] = new JsonArray(people.Select(p => Person((string)p!)).ToArray());
                if (message["repeat"] is not JsonValue repeat) continue;
                user.Messages.Remove(message);
                message.Remove("repeat");
                var received = DateTimeOffset.Parse((string)message["receivedDateTime"]!, CultureInfo.InvariantCulture);
                for (var n = 1; n <= (int)repeat; n++)
                {
                    var copy = message.DeepClone().AsObject();
                    copy["id"] = $"{message["id"]}-{n}";
                    copy["conversationId"] = $"{message["id"]}-{n}";
                    copy["subject"] = $"{message["subject"]} {n}";
                    copy["receivedDateTime"] = received.AddDays(1 - n).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                    user.Messages.Add(copy);
                }
            }
        }
        return cloud;
    }

    public static JsonObject Person(string text)
    {
        var match = Regex.Match(text, "^(.*) <(.*)>$");
        return new JsonObject { ["emailAddress"] = new JsonObject { ["name"] = match.Groups[1].Value, ["address"] = match.Groups[2].Value } };
    }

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

/// <summary>A person who can sign in, whose organisation may refuse the shared-mailbox scope, and their mailbox,
/// which the people in <see cref="SharedWith"/> may open too.</summary>
public sealed record User(string Address, string Name, string Id, string Tenant, bool AllowsSharedMailboxes = true)
{
    public string[] SharedWith { get; init; } = [];
    public List<Folder> Folders { get; init; } = [];
    public List<JsonObject> Messages { get; init; } = [];

    /// <summary>A folder by its id or its well-known name (inbox, drafts, sentitems, ...).</summary>
    public Folder? Folder(string idOrName) => Folders.FirstOrDefault(f =>
        f.Id == idOrName || string.Equals(f.WellKnownName, idOrName, StringComparison.OrdinalIgnoreCase));
}

public sealed record Folder(string Id, string DisplayName, string? ParentFolderId = null, string? WellKnownName = null);

public sealed record Grant(User User, string[] Scopes, DateTimeOffset Expires);
