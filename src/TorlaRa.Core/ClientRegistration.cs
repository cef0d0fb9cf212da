/*
 * Registers a bundled MCP server executable with five local AI clients by editing each client's
 * JSON or TOML config, and records what it did in a JSON state file. Register serializes calls
 * under one lock, and RegisterCore walks the clients, choosing UpdateJson or UpdateToml by format.
 * Both decide whether to add, rewrite or leave the torlara entry from three inputs: the entry
 * itself, the state recorded by earlier runs and a retry flag. Every file write goes through
 * WriteConfig, which writes a temp file, refuses if the target changed since it was read, backs up
 * the old file and then swaps the new one in. AddJson and AddToml are standalone helpers that only
 * append a fresh entry.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Tomlyn;
using Tomlyn.Model;
using Tomlyn.Parsing;
using Tomlyn.Serialization;
using Tomlyn.Syntax;

namespace TorlaRa.Core;
public static class ClientRegistration
{
    /// <summary>
    /// Guards the read-modify-write of the state file and client configs against concurrent
    /// Register calls in this process; edits made by other processes are caught only by
    /// WriteConfig's content check.
    /// </summary>
    static readonly object _lock = new();

    /// <summary>
    /// Returns one note per client, or a single note when the executable is missing; the optional
    /// parameters override the home-relative default locations and the version string.
    /// </summary>
    public static IReadOnlyList<string> Register(string executable, string home, string statePath, string? codexHome = null, bool retry = false, string? databasePath = null, string? applicationData = null, string? serverVersion = null)
    {
        lock (_lock) return RegisterCore(executable, home, statePath, codexHome, retry, databasePath, applicationData, serverVersion);
    }

    static IReadOnlyList<string> RegisterCore(string executable, string home, string statePath, string? codexHome = null, bool retry = false, string? databasePath = null, string? applicationData = null, string? serverVersion = null)
    {
        // Returns before the state file is read or written, so nothing on disk changes.
        if (!File.Exists(executable)) return ["The bundled MCP server was not found. Use a published TorlaRa build."];
        executable = Path.GetFullPath(executable);
        var serverDll = Path.ChangeExtension(executable, ".dll");
        serverVersion ??= File.Exists(serverDll) ? AssemblyName.GetAssemblyName(serverDll).Version?.ToString(3) ?? "unknown" : "unknown";
        // These are the arguments wanted in each client entry; the database path is made absolute
        // so it does not depend on the client's working directory.
        string[] arguments = ["--database", Path.GetFullPath(databasePath ?? UserStorage.DatabasePath)];
        var previous = File.Exists(statePath) ? File.ReadAllText(statePath) : null;
        // A state file holding JSON null also yields an empty object.
        var state = previous is null ? new JsonObject() : JsonNode.Parse(previous)?.AsObject() ?? [];
        List<string> notes = [];
        var openAICodexHome = codexHome ?? Path.Combine(home, ".codex");
        var claudeDesktopDirectory = Path.Combine(applicationData ?? Path.Combine(home, "AppData", "Roaming"), "Claude");
        foreach (var client in new (string Name, string Directory, string ConfigPath, bool Toml)[] {
            ("Codex", openAICodexHome, Path.Combine(openAICodexHome, "config.toml"), true),
            ("Claude Code", Path.Combine(home, ".claude"), Path.Combine(home, ".claude.json"), false),
            ("Claude Desktop", claudeDesktopDirectory, Path.Combine(claudeDesktopDirectory, "claude_desktop_config.json"), false),
            ("Kiro", Path.Combine(home, ".kiro"), Path.Combine(home, ".kiro", "settings", "mcp.json"), false),
            ("Grok Build", Path.Combine(home, ".grok"), Path.Combine(home, ".grok", "config.toml"), true)
        })
        {
            // A client counts as installed if either its directory or its config file exists.
            if (!Directory.Exists(client.Directory) && !File.Exists(client.ConfigPath)) { notes.Add($"{client.Name}: not detected."); continue; }
            try
            {
                var owned = state[client.Name] as JsonObject;
                // A client is owned when an earlier run recorded it and the recorded config path
                // matches; a null record also counts. If an owned client's entry is now missing,
                // it is treated as deliberately removed, because add becomes false unless retry is
                // set.
                var isOwned = state.ContainsKey(client.Name) && (owned is null || SamePath(owned["config_path"]?.GetValue<string>(), client.ConfigPath));
                // The recorded command and args let this run recognize an entry that an earlier
                // run wrote with an older executable path or database path.
                var preservedCommand = isOwned ? owned?["command"]?.GetValue<string>() : null;
                var preservedArguments = isOwned && owned?["args"] is { } ownedArguments ? JsonSerializer.Deserialize<string[]>(ownedArguments) : null;
                var original = File.Exists(client.ConfigPath) ? File.ReadAllText(client.ConfigPath) : null;
                var change = client.Toml ? UpdateToml(original ?? "", executable, arguments, preservedCommand, preservedArguments, !isOwned || retry) : UpdateJson(original ?? "{}", executable, arguments, preservedCommand, preservedArguments, !isOwned || retry, client.Name == "Claude Code");
                // A null Text means nothing needs changing, so the client's file is not rewritten
                // and gets no backup.
                if (change.Text is not null) WriteConfig(client.ConfigPath, original, change.Text);
                // When the user's configuration was preserved, Command is null, so the record
                // keeps the previous command, args and server_version rather than claiming the
                // current ones.
                state[client.Name] = new JsonObject {
                    ["checked_at"] = DateTimeOffset.UtcNow.ToString("O"),
                    ["config_path"] = Path.GetFullPath(client.ConfigPath),
                    ["command"] = change.Command ?? preservedCommand,
                    ["args"] = JsonSerializer.SerializeToNode(change.Arguments ?? preservedArguments),
                    ["server_version"] = change.Command is not null ? serverVersion : owned?["server_version"]?.GetValue<string>()
                };
                // The reconnect hint appears only for managed entries whose recorded version
                // differs, e.g. recorded 1.3.0 and current 1.4.2; a first registration has no
                // recorded version, so it gets the hint too.
                var needsReconnect = change.Command is not null && owned?["server_version"]?.GetValue<string>() != serverVersion;
                notes.Add($"{client.Name}: {change.Status}{(needsReconnect ? $" Server version {serverVersion}; reconnect the client to refresh available tools." : "")}");
            }
            catch (Exception exception) { notes.Add($"{client.Name}: could not connect — {exception.Message}"); }
        }
        // The state is written even when every client failed; no backup is made, but the write
        // still fails if the state file changed after it was read above.
        WriteConfig(statePath, previous, state.ToJsonString(new() { WriteIndented = true }), backup: false);
        return notes;
    }

    /// <summary>
    /// Both paths must be fully qualified, so a bare command such as "torlara" never matches; the
    /// comparison ignores case, so C:\A\x.exe equals c:\a\X.EXE.
    /// </summary>
    static bool SamePath(string? left, string right) => left is not null && Path.IsPathFullyQualified(left) && Path.IsPathFullyQualified(right) && string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Arguments may be rewritten when they are empty, already equal to the wanted ones, or equal
    /// to those recorded by an earlier run; null means unreadable arguments (or absent ones in
    /// TOML) and leaves them to the user.
    /// </summary>
    static bool ManagedArguments(string[]? current, string[] desired, string[]? owned) => current is not null && (current.Length == 0 || current.SequenceEqual(desired) || owned is not null && current.SequenceEqual(owned));
    static Change Preserved(string reason) => new(null, null, null, $"{reason}; user configuration preserved.");

    /// <summary>
    /// A null Text means no write; null Command and Arguments mean the entry was left to the user,
    /// which tells RegisterCore to keep the old record.
    /// </summary>
    sealed record Change(string? Text, string? Command, string[]? Arguments, string Status);

    static Change UpdateJson(string original, string executable, string[] arguments, string? ownedCommand, string[]? ownedArguments, bool add, bool claudeCode)
    {
        // Parse to detect duplicate object keys before merging.
        using var document = JsonDocument.Parse(original);
        // Duplicate keys are checked before JsonNode builds the tree, so an ambiguous file is
        // rejected instead of being merged.
        RejectDuplicateKeys(document.RootElement);
        var root = JsonNode.Parse(original) as JsonObject ?? throw new ArgumentException("Client config must be a JSON object.");
        var servers = root["mcpServers"] as JsonObject;
        if (root.ContainsKey("mcpServers") && servers is null) throw new ArgumentException("mcpServers must be a JSON object.");
        if (servers?.ContainsKey("torlara") != true)
        {
            if (!add) return Preserved("TorlaRa was removed");
            // mcpServers is attached only when it was absent; when it was present, it has already
            // been checked to be an object.
            servers ??= new JsonObject();
            if (!root.ContainsKey("mcpServers")) root["mcpServers"] = servers;
            var item = new JsonObject { ["command"] = executable, ["args"] = JsonSerializer.SerializeToNode(arguments) };
            // Only Claude Code entries get an explicit stdio type.
            if (claudeCode) item["type"] = "stdio";
            servers["torlara"] = item;
            return new(root.ToJsonString(new() { WriteIndented = true }), executable, arguments, "TorlaRa connected. Restart the client if needed.");
        }
        if (servers!["torlara"] is not JsonObject entry) throw new ArgumentException("TorlaRa configuration must be an object.");
        // Either disabled: true or enabled: false counts as disabled.
        if ((entry["disabled"]?.GetValue<bool>() ?? false) || entry["enabled"]?.GetValue<bool>() == false) return Preserved("TorlaRa is disabled");
        // A url or any type other than stdio marks a transport this code does not manage.
        if (entry.ContainsKey("url") || (entry["type"] is { } type && type.GetValue<string>() != "stdio")) return Preserved("Custom TorlaRa transport");
        var command = entry["command"]?.GetValue<string>();
        // The command must point at the current executable or at the one recorded earlier; any
        // other path is the user's own and is not touched.
        if (!SamePath(command, executable) && (ownedCommand is null || !SamePath(command, ownedCommand))) return Preserved("Custom TorlaRa executable");
        // A missing args key reads as an empty array and is managed, while an explicit JSON null
        // reads as null and is left alone.
        var currentArguments = entry.ContainsKey("args") ? entry["args"] is { } argumentsNode ? JsonSerializer.Deserialize<string[]>(argumentsNode) : null : [];
        var managedArguments = ManagedArguments(currentArguments, arguments, ownedArguments);
        // Example: the command matches only the recorded old path, so changed is true and the
        // command moves to the new executable; unmanaged custom args stay as they are.
        var changed = !SamePath(command, executable) || (managedArguments && !currentArguments!.SequenceEqual(arguments));
        if (changed)
        {
            entry["command"] = executable;
            if (managedArguments) entry["args"] = JsonSerializer.SerializeToNode(arguments);
        }
        return new(changed ? root.ToJsonString(new() { WriteIndented = true }) : null, executable, managedArguments ? arguments : null, managedArguments ? changed ? "TorlaRa connected; bundled executable and database updated. Restart the client if needed." : "Bundled executable and database verified." : "Bundled executable verified; custom arguments preserved.");
    }

    static Change UpdateToml(string original, string executable, string[] arguments, string? ownedCommand, string[]? ownedArguments, bool add)
    {
        // Use syntax spans for each configured value; existing comments and layout are
        // preserved because only the command/args tokens are replaced.
        var metadata = new TomlMetadataStore();
        // The metadata store is passed in while parsing; empty text yields an empty table.
        var settings = TomlSerializer.Deserialize<TomlTable>(original, new TomlSerializerOptions { MetadataStore = metadata }) ?? new TomlTable();
        TomlTable? servers = settings.TryGetValue("mcp_servers", out var rawServers) ? rawServers as TomlTable ?? throw new ArgumentException("mcp_servers must be a TOML table.") : null;
        if (servers?.ContainsKey("torlara") != true)
        {
            if (!add) return Preserved("TorlaRa was removed");
            // AddToml appends an entry with empty args, and this method then runs again on that
            // text as a fresh registration. Because the command already matches and empty args are
            // managed, the second pass replaces [] with the database arguments in place; the
            // status is then overwritten with the connected message.
            var text = AddToml(original, executable);
            var appended = UpdateToml(text, executable, arguments, null, null, true);
            return appended with { Text = appended.Text ?? text, Status = "TorlaRa connected. Restart the client if needed." };
        }
        if (servers!["torlara"] is not TomlTable entry) throw new ArgumentException("TorlaRa configuration must be a TOML table.");
        // Non-boolean enabled or disabled values throw, which RegisterCore turns into a failure
        // note.
        if (entry.TryGetValue("enabled", out var enabled) && enabled is not bool || entry.TryGetValue("disabled", out var disabled) && disabled is not bool) throw new ArgumentException("TorlaRa enabled/disabled settings must be booleans.");
        if (enabled is bool active && !active || disabled is true) return Preserved("TorlaRa is disabled");
        // Unlike the JSON path, only url is checked here; a type key is not inspected.
        if (entry.ContainsKey("url")) return Preserved("Custom TorlaRa transport");
        var command = entry.TryGetValue("command", out var commandValue) ? commandValue as string : null;
        if (!SamePath(command, executable) && (ownedCommand is null || !SamePath(command, ownedCommand))) return Preserved("Custom TorlaRa executable");
        string[]? currentArguments;
        // Unlike JSON, a missing args key gives null here, so an entry without args is left
        // without them.
        if (!entry.TryGetValue("args", out var argumentValue)) currentArguments = null;
        else if (argumentValue is not TomlArray list || !list.All(value => value is string)) currentArguments = null;
        else currentArguments = list.Cast<string>().ToArray();
        var managedArguments = ManagedArguments(currentArguments, arguments, ownedArguments);
        var replacements = new List<(int Start, int Length, string Text)>();
        // The strict syntax tree supplies spans into the original text, so edits replace only the
        // value tokens.
        var syntax = SyntaxParser.ParseStrict(original);
        if (!SamePath(command, executable)) Set("command", executable);
        if (managedArguments && !currentArguments!.SequenceEqual(arguments))
        {
            var list = new TomlArray();
            foreach (var item in arguments) list.Add(item);
            Set("args", list);
        }
        var output = original;
        // Replacements are applied from the highest offset down, so earlier spans keep their
        // offsets after each splice.
        foreach (var replacement in replacements.OrderByDescending(r => r.Start)) output = output.Remove(replacement.Start, replacement.Length).Insert(replacement.Start, replacement.Text);
        // Re-parsing validates the spliced text; a parse failure throws before anything is
        // written.
        if (replacements.Count > 0) TomlSerializer.Deserialize<TomlTable>(output);
        return new(replacements.Count > 0 ? output : null, executable, managedArguments ? arguments : null, managedArguments ? replacements.Count > 0 ? "TorlaRa connected; bundled executable and database updated. Restart the client if needed." : "Bundled executable and database verified." : "Bundled executable verified; custom arguments preserved.");
        void Set(string name, object value)
        {
            // Only keys written directly under a [mcp_servers.torlara] header are found. A value
            // defined through an inline table or dotted keys gets no replacement, so the file is
            // left unchanged.
            var node = syntax.Tables.Where(table => KeyPath(table.Name) == "mcp_servers.torlara").SelectMany(table => table.Items)
                .FirstOrDefault(item => KeyPath(item.Key) == name);
            // Serializing with WrapInRootKey produces a "key = value" line; splitting at the first
            // '=' keeps just the TOML literal that replaces the old value's span.
            if (node?.Value is { } old)
                replacements.Add((old.Span.Offset, old.Span.Length, TomlSerializer.Serialize(value, new TomlSerializerOptions { RootValueHandling = TomlRootValueHandling.WrapInRootKey }).Split('=', 2)[1].Trim()));
        }
        // Quoted and bare segments are joined with dots, so "mcp_servers"."torlara" and
        // mcp_servers.torlara both yield mcp_servers.torlara.
        static string? KeyPath(KeySyntax? key) => key is null ? null : string.Join(".", key.DotKeys.Select(dot => dot.Key).Prepend(key.Key)
            .Select(part => part is StringValueSyntax text ? text.Value : (part as BareKeySyntax)?.Key?.Text));
    }

    public static string? AddToml(string original, string executable)
    {
        var settings = TomlSerializer.Deserialize<TomlTable>(original) ?? new TomlTable();
        if (settings.TryGetValue("mcp_servers", out var rawServers))
        {
            if (rawServers is not TomlTable servers) throw new ArgumentException("mcp_servers is not a TOML table. Existing config was left untouched.");
            // A null result means an entry already exists and nothing needs appending.
            if (servers.ContainsKey("torlara")) return null;
            // TOML does not allow a later header to extend a table defined inline. The check works
            // line by line, so any line that starts with mcp_servers and contains '=' rejects the
            // file, including dotted-key assignments.
            if (original.Split('\n').Any(line => line.TrimStart().StartsWith("mcp_servers", StringComparison.Ordinal) && line.Contains('='))) throw new ArgumentException("The MCP table uses inline syntax. Add TorlaRa with the client's MCP command.");
        }
        var addition = "[mcp_servers.torlara]" + Environment.NewLine + TomlSerializer.Serialize(new TomlTable { ["command"] = executable, ["args"] = new TomlArray() });
        // Trailing newlines are trimmed so that exactly one blank line precedes the comment; empty
        // input therefore begins with two newlines.
        var updated = original.TrimEnd('\r', '\n') + Environment.NewLine + Environment.NewLine + "# TorlaRa local time reports and timer control" + Environment.NewLine + addition;
        // Parsing the result throws if the appended table conflicts with existing content.
        TomlSerializer.Deserialize<TomlTable>(updated);
        return updated;
    }

    /// <summary>
    /// Mirrors the add branch of UpdateJson but writes empty args, and returns null when a torlara
    /// entry already exists.
    /// </summary>
    public static string? AddJson(string original, string executable, bool claudeCode)
    {
        using var document = JsonDocument.Parse(original);
        RejectDuplicateKeys(document.RootElement);
        var root = JsonNode.Parse(original) as JsonObject ?? throw new ArgumentException("Client config must be a JSON object.");
        JsonObject servers;
        if (root.ContainsKey("mcpServers")) servers = root["mcpServers"] as JsonObject ?? throw new ArgumentException("mcpServers must be a JSON object. Config was left untouched.");
        else { servers = new JsonObject(); root["mcpServers"] = servers; }
        if (servers.ContainsKey("torlara")) return null;
        var server = new JsonObject { ["command"] = executable, ["args"] = new JsonArray() };
        if (claudeCode) server["type"] = "stdio";
        servers["torlara"] = server;
        return root.ToJsonString(new() { WriteIndented = true });
    }

    /// <summary>
    /// Names are compared ordinally, so "Torlara" and "torlara" are distinct keys; arrays are
    /// searched because they can hold objects.
    /// </summary>
    static void RejectDuplicateKeys(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new ArgumentException("Duplicate JSON keys found. Config was left untouched.");
                RejectDuplicateKeys(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) RejectDuplicateKeys(item);
    }

    static void WriteConfig(string path, string? original, string updated, bool backup = true)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp file sits beside the target so the final move stays in the same directory; the
        // GUID keeps concurrent temp names apart.
        var temporary = $"{path}.torlara-{Guid.NewGuid():N}.tmp";
        try
        {
            // The text is written as UTF-8 without a byte-order mark.
            File.WriteAllText(temporary, updated, new UTF8Encoding(false));
            var current = File.Exists(path) ? File.ReadAllText(path) : null;
            // Compares the file with the text read earlier, which catches edits, creations or
            // deletions made between the read and this write.
            if (current != original) throw new IOException("Client config changed during setup. Try again when the client is idle.");
            // Only an existing file is backed up; the local timestamp plus a GUID keeps backups
            // from colliding within the same second.
            if (backup && original is not null) File.Copy(path, $"{path}.torlara-backup-{DateTime.Now:yyyyMMddHHmmss}-{Guid.NewGuid():N}");
            // The move overwrites the target, so the finally block deletes the temp file only when
            // a step before this one failed.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
