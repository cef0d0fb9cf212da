/*
 * Drives client registration against a throwaway home folder: each test writes client config
 * files, calls Register the way the app does, then checks both the per-client notes and the files
 * on disk. TOML clients get an mcp_servers.torlara table appended, and JSON clients get an
 * mcpServers.torlara object. Later runs verify, update or leave alone what is already there.
 * Configs the merge cannot handle are reported and left byte-for-byte unchanged. The last test
 * calls AddToml and AddJson directly to pin down their refusals and their null result when TorlaRa
 * is already present.
 */
using System.Text.Json.Nodes;
using Tomlyn;
using Tomlyn.Model;
using TorlaRa.Core;

namespace TorlaRa.Tests;

public class ClientRegistrationTests
{
    readonly string _home = Fixture.NewFolder();
    readonly string _database;
    /// <summary>
    /// Not readonly: the TOML test points it at a second folder to mimic a moved install.
    /// </summary>
    string _executable;

    public ClientRegistrationTests()
    {
        _database = Path.Combine(_home, "data", "torlara.sqlite");
        _executable = Server("app");
    }

    /// <summary>
    /// Creates an empty file at folder/TorlaRa.Mcp.exe and returns its path; an empty file is
    /// enough for registration to accept the path.
    /// </summary>
    string Server(string folder)
    {
        var path = Path.Combine(_home, folder, "TorlaRa.Mcp.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    // As MainWindow.ConnectClients calls it.
    IReadOnlyList<string> Register(bool retry = false) => ClientRegistration.Register(_executable, _home,
        Path.Combine(_home, "data", "ai-connections.json"), null, retry, _database, Path.Combine(_home, "AppData"));

    /// <summary>
    /// Picks the one note that begins with "client: " and returns the text after that prefix;
    /// Single fails the test if a client is reported twice or not at all.
    /// </summary>
    string Note(IReadOnlyList<string> notes, string client) => notes.Single(n => n.StartsWith(client + ": ", StringComparison.Ordinal))[(client.Length + 2)..];

    /// <summary>
    /// Parses the whole file with Tomlyn and returns mcp_servers.torlara, so assertions see the
    /// values as a TOML reader does rather than as raw text.
    /// </summary>
    static TomlTable TorlaRa(string path) => (TomlTable)((TomlTable)TomlSerializer.Deserialize<TomlTable>(File.ReadAllText(path))!["mcp_servers"])["torlara"];

    [Fact]
    public void TomlClientsAreRegisteredKeptAndUpdated()
    {
        var codex = Path.Combine(_home, ".codex", "config.toml");
        Directory.CreateDirectory(Path.GetDirectoryName(codex)!);
        Directory.CreateDirectory(Path.Combine(_home, ".grok"));
        // An empty [mcp_servers] header followed by a sub-table must still accept the new entry.
        File.WriteAllText(Path.Combine(_home, ".grok", "config.toml"), "[mcp_servers]\n\n[mcp_servers.other]\ncommand = \"other\"\n");
        // The leading comment, the top-level key and the trailing comment check that registration
        // appends rather than reformatting existing text.
        const string original = "# My settings\nmodel = \"o3\"\n\n[mcp_servers.other]\ncommand = \"other\" # keep me\n";
        File.WriteAllText(codex, original);

        var notes = Register();
        Assert.StartsWith("TorlaRa connected. Restart the client if needed.", Note(notes, "Codex"));
        Assert.StartsWith("TorlaRa connected.", Note(notes, "Grok Build"));
        // A client with no config folder under the home folder is reported as not detected.
        Assert.Equal("not detected.", Note(notes, "Kiro"));
        var written = File.ReadAllText(codex);
        Assert.StartsWith(original, written);
        Assert.Equal(_executable, TorlaRa(codex)["command"]);
        Assert.Equal(new object[] { "--database", _database }, (TomlArray)TorlaRa(codex)["args"]);
        Assert.Equal(_executable, TorlaRa(Path.Combine(_home, ".grok", "config.toml"))["command"]);
        // The first write leaves exactly one backup beside the config, holding the original text.
        Assert.Equal(original, File.ReadAllText(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(codex)!, "config.toml.torlara-backup-*"))));

        // A second run finds the entry current and rewrites nothing.
        Assert.Equal("Bundled executable and database verified.", Note(Register(), "Codex"));
        Assert.Equal(written, File.ReadAllText(codex));

        // Simulates a user edit, adding a comment above args and an extra leading argument. The
        // executable then moves, so the next run must update command while keeping both edits.
        File.WriteAllText(codex, written.Replace("args = [", "# custom\nargs = [\"--verbose\", "));
        _executable = Server("moved");
        notes = Register();
        Assert.StartsWith("Bundled executable verified; custom arguments preserved.", Note(notes, "Codex"));
        Assert.StartsWith("TorlaRa connected; bundled executable and database updated.", Note(notes, "Grok Build"));
        Assert.Equal(_executable, TorlaRa(codex)["command"]);
        // The user's argument stays first, and the database pair is kept after it.
        Assert.Equal(new object[] { "--verbose", "--database", _database }, (TomlArray)TorlaRa(codex)["args"]);
        Assert.Contains("# custom\nargs = [", File.ReadAllText(codex));

        // TOML basic strings store backslashes doubled, so the path is searched for in its escaped
        // form before being swapped for a path outside the install.
        var custom = File.ReadAllText(codex).Replace(_executable.Replace("\\", "\\\\"), "/opt/my-torlara");
        File.WriteAllText(codex, custom);
        Assert.Equal("Custom TorlaRa executable; user configuration preserved.", Note(Register(), "Codex"));
        File.WriteAllText(codex, custom + "enabled = false\n");
        // With enabled = false the entry is reported as disabled and the file is not touched.
        Assert.Equal("TorlaRa is disabled; user configuration preserved.", Note(Register(), "Codex"));
        Assert.Equal(custom + "enabled = false\n", File.ReadAllText(codex));
    }

    [Fact]
    public void InlineMcpTableIsRefusedAndLeftAsItWas()
    {
        var codex = Path.Combine(_home, ".codex", "config.toml");
        Directory.CreateDirectory(Path.GetDirectoryName(codex)!);
        const string original = "mcp_servers = { other = { command = \"other\" } }\n";
        File.WriteAllText(codex, original);

        // Under the TOML rules, a table defined inline cannot be extended by a later
        // [mcp_servers.torlara] header, so this layout is refused and the file is left alone.
        Assert.Equal("could not connect — The MCP table uses inline syntax. Add TorlaRa with the client's MCP command.", Note(Register(), "Codex"));
        Assert.Equal(original, File.ReadAllText(codex));
    }

    [Fact]
    public void JsonClientsAreRegisteredAndDuplicateKeysRefused()
    {
        var claudeCode = Path.Combine(_home, ".claude.json");
        File.WriteAllText(claudeCode, "{\"theme\": \"dark\"}");
        var kiro = Path.Combine(_home, ".kiro", "settings", "mcp.json");
        Directory.CreateDirectory(Path.GetDirectoryName(kiro)!);
        // A repeated key makes the whole file refused and left as it was.
        File.WriteAllText(kiro, "{\"a\": 1, \"a\": 2}");

        var notes = Register();
        Assert.StartsWith("TorlaRa connected.", Note(notes, "Claude Code"));
        var server = JsonNode.Parse(File.ReadAllText(claudeCode))!;
        Assert.Equal("dark", (string?)server["theme"]);
        // args[1] is the database path, following the "--database" switch as in the TOML entry.
        Assert.Equal(("stdio", _executable, _database), ((string?)server["mcpServers"]!["torlara"]!["type"], (string?)server["mcpServers"]!["torlara"]!["command"], (string?)server["mcpServers"]!["torlara"]!["args"]![1]));
        Assert.Equal("could not connect — Duplicate JSON keys found. Config was left untouched.", Note(notes, "Kiro"));
        Assert.Equal("{\"a\": 1, \"a\": 2}", File.ReadAllText(kiro));
        Assert.Equal("Bundled executable and database verified.", Note(Register(), "Claude Code"));
    }

    [Fact]
    public void MissingServerIsReported() =>
        Assert.Equal(["The bundled MCP server was not found. Use a published TorlaRa build."],
            ClientRegistration.Register(Path.Combine(_home, "none.exe"), _home, Path.Combine(_home, "state.json")));

    [Fact]
    public void AddTomlAndAddJsonRefuseWhatTheyCannotMerge()
    {
        Assert.StartsWith("mcp_servers is not a TOML table.", Assert.Throws<ArgumentException>(() => ClientRegistration.AddToml("mcp_servers = 1", "x")).Message);
        // A TOML text that already has a torlara server yields null, meaning there is nothing to
        // write.
        Assert.Null(ClientRegistration.AddToml("[mcp_servers.torlara]\ncommand = \"x\"", "x"));
        Assert.Equal("Client config must be a JSON object.", Assert.Throws<ArgumentException>(() => ClientRegistration.AddJson("[]", "x", false)).Message);
        Assert.StartsWith("mcpServers must be a JSON object.", Assert.Throws<ArgumentException>(() => ClientRegistration.AddJson("{\"mcpServers\": []}", "x", false)).Message);
        // With the third argument true, duplicate keys are caught even inside a nested object
        // unrelated to mcpServers.
        Assert.StartsWith("Duplicate JSON keys found.", Assert.Throws<ArgumentException>(() => ClientRegistration.AddJson("{\"x\": {\"a\": 1, \"a\": 1}}", "x", true)).Message);
        Assert.Null(ClientRegistration.AddJson("{\"mcpServers\": {\"torlara\": {}}}", "x", true));
        // Starting from an empty object with the third argument true, the new entry gets the type
        // "stdio".
        Assert.Equal("stdio", (string?)JsonNode.Parse(ClientRegistration.AddJson("{}", "x", true)!)!["mcpServers"]!["torlara"]!["type"]);
    }
}
