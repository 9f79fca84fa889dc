using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Bale.Tests;

[CollectionDefinition("Mail")]
public class MailCollection : ICollectionFixture<Mailboxes>;

/// <summary>Three accounts signed in with `bale account add` against a stand-in, and `bale mcp` started by
/// ModelContextProtocol's own client over stdio, as an MCP client starts it.</summary>
public sealed class Mailboxes : IAsyncLifetime
{
    public StandIn Cloud { get; } = new();
    public string Home { get; } = StandIn.NewHome();
    public McpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        foreach (var user in new[] { "megan@contoso.example", "sam.rivera@outlook.example", "lee@fabrikam.example" })
            Assert.Equal(0, (await Cloud.Run(Home, user, "account", "add")).Code);
        Client = await Connect(Cloud);
    }

    public Task<McpClient> Connect(StandIn cloud)
    {
        var (command, arguments) = cloud.Bale("mcp");
        return McpClient.CreateAsync(new StdioClientTransport(new() { Command = command, Arguments = arguments, EnvironmentVariables = cloud.Environment(Home) }));
    }

    /// <summary>A tool's text, after checking whether it came back as a tool error.</summary>
    public static async Task<string> Call(McpClient client, string tool, Dictionary<string, object?> arguments, bool error = false)
    {
        var result = await client.CallToolAsync(tool, arguments);
        var text = ((TextContentBlock)Assert.Single(result.Content)).Text;
        Assert.True(error == (result.IsError == true), text);
        return text;
    }

    public Task<string> Call(string tool, Dictionary<string, object?> arguments, bool error = false) => Call(Client, tool, arguments, error);

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        Cloud.Dispose();
    }
}
