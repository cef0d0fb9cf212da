/*
 * Starts the built MCP server as a separate dotnet process on a fixture database and checks it end
 * to end. The tests cover its tool list, an hours query, an error result, and shutdown through the
 * installer pipe.
 */
using System.Diagnostics;
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using TorlaRa.Core;

namespace TorlaRa.Tests;

public class McpServerTests
{
    /// <summary>
    /// Expected beside the test assembly and run as "dotnet &lt;dll&gt;".
    /// </summary>
    static readonly string _server = Path.Combine(AppContext.BaseDirectory, "TorlaRa.Mcp.dll");

    [Fact]
    public async Task AnAiClientReadsHoursOverStdio()
    {
        var (store, _, project) = Fixture.WithProject();
        var yesterday = DateTime.Today.AddDays(-1);
        // Yesterday 22:00 to today 02:00, plus today 09:00 to 10:00, gives 4 h + 1 h = 18000 s.
        // Split by day, yesterday gets 2 h = 7200 s and today gets 2 h + 1 h = 10800 s.
        var night = TimeFormat.ParseLocal(yesterday, "22:00");
        store.SaveEntry(0, project, "Release night", night, night.AddHours(4), 100, true, false);
        var morning = TimeFormat.ParseLocal(DateTime.Today, "09:00");
        store.SaveEntry(0, project, "Review", morning, morning.AddHours(1), 100, true, false);

        await using var client = await McpClient.CreateAsync(new StdioClientTransport(new() { Name = "TorlaRa", Command = "dotnet", Arguments = [_server, "--database", store.Path] }));
        Assert.Equal(["get_context", "get_hours", "list_clients", "list_entries", "list_projects"], (await client.ListToolsAsync()).Select(t => t.Name).Order());

        var result = await client.CallToolAsync("get_hours", new Dictionary<string, object?> { ["period"] = "custom", ["from"] = $"{yesterday:yyyy-MM-dd}", ["to"] = $"{DateTime.Today:yyyy-MM-dd}" });
        var hours = JsonDocument.Parse(((TextContentBlock)result.Content[0]).Text).RootElement;
        Assert.Equal(18000, hours.GetProperty("total_seconds").GetInt64());
        Assert.Equal([7200L, 10800L], hours.GetProperty("breakdown").EnumerateArray().Select(d => d.GetProperty("total_seconds").GetInt64()));

        // A custom period with a non-date from and no to comes back as a tool error result rather
        // than as a thrown exception.
        var refused = await client.CallToolAsync("get_hours", new Dictionary<string, object?> { ["period"] = "custom", ["from"] = "yesterday" });
        Assert.True(refused.IsError);
        Assert.EndsWith("Custom ranges need both from/to in yyyy-MM-dd format.", ((TextContentBlock)refused.Content[0]).Text);
    }

    [Fact]
    public void InstallerRequestStopsTheServer()
    {
        var store = Fixture.NewStore();
        // All three streams are redirected so the child process does not share the test runner's
        // console.
        using var server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { _server, "--database", store.Path }, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        try
        {
            // The long timeout covers server start-up, because the client's connect keeps waiting
            // until the pipe exists or the token is cancelled.
            Assert.True(InstanceControl.RequestShutdown(server, true, 30000));
            Assert.True(server.WaitForExit(30000));
        }
        finally { if (!server.HasExited) server.Kill(); }
    }
}
