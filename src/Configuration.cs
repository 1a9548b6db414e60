/*
 * Edits a TOML-style settings file so it selects one fixed model provider, and later undoes that,
 * keeping a JSON state file of what was replaced. Scan splits the text into lines, tracking table
 * headers and multiline strings so that only root-level keys get a Key. Install, SelectModel,
 * Disconnect and Uninstall each read the config, check any marker-delimited provider block against
 * the state through RemoveProvider, and rewrite the three managed keys at the top. Each one
 * re-reads the file before writing, so a concurrent edit makes it throw instead of being
 * overwritten. SelectModel needs the state file that Install writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
namespace VeldeRex {
/// <summary>
/// Persisted as JSON; Previous holds each managed key's original full line text, or null when the
/// key was absent, and Installed holds the quoted value this code wrote for that key.
/// </summary>
public sealed class InstallState {
    public int Version = 1;
    public Dictionary<string, string> Previous = new Dictionary<string, string>();
    public Dictionary<string, string> Installed = new Dictionary<string, string>();
    /// <summary>
    /// Exact text of the block last written, markers and trailing CRLF included; RemoveProvider
    /// compares against it character for character.
    /// </summary>
    public string ProviderBlock;
}

public static class Configuration {
    public const string Provider = "ixvelia-desktop";
    const string Begin = "# BEGIN VELDEREX PROVIDER";
    const string End = "# END VELDEREX PROVIDER";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly string[] Keys = { "model", "model_provider", "model_catalog_json" };
    public static readonly string[] Models = { "ixvelia-code", "ixvelia", "ixvelia-rock" };

    /// <summary>
    /// Root is false from the first table header onward; Normal is false when the line begins
    /// inside a multiline string; Key is set only for lines that are both Normal and Root.
    /// </summary>
    class Line { public string Text; public bool Root, Normal; public string Key; }

    /// <summary>
    /// Normalises CRLF to LF first, so every Text has no line terminator and Join must add CRLF
    /// back.
    /// </summary>
    static List<Line> Scan(string text) {
        var result = new List<Line>();
        bool root = true;
        char quote = '\0';
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n')) {
            bool normal = quote == '\0';
            string key = null;
            string trimmed = raw.TrimStart();
            // Once any header is seen, root stays false for the rest of the file, so keys under
            // tables are never treated as managed keys.
            if (normal && trimmed.StartsWith("[", StringComparison.Ordinal)) root = false;
            if (normal && root) {
                // Accepts bare, double-quoted or single-quoted keys, then strips the quotes; for
                // example both model = "x" and "model" = 'x' yield Key "model".
                var match = Regex.Match(raw, "^\\s*(?<key>[A-Za-z0-9_-]+|\"[^\"]+\"|'[^']+')\\s*=");
                if (match.Success) key = match.Groups["key"].Value.Trim('"', '\'');
            }
            result.Add(new Line { Text = raw, Root = root, Normal = normal, Key = key });
            // Tracks a single-line string within this line only; quote carries a triple-quoted
            // string across lines.
            char active = '\0';
            for (int i = 0; i < raw.Length; i++) {
                char c = raw[i];
                bool three = i + 2 < raw.Length && raw[i + 1] == c && raw[i + 2] == c;
                if (quote != '\0') {
                    // A backslash inside a double-quoted string skips the next character, so an
                    // escaped quote does not close it; single-quoted strings have no escapes.
                    if (c == '\\' && quote == '"') i++;
                    else if (c == quote && three) { quote = '\0'; i += 2; }
                } else if (active != '\0') {
                    if (c == '\\' && active == '"') i++;
                    else if (c == active) active = '\0';
                } else {
                    // A hash outside any string starts a comment, so quote characters after it are
                    // ignored.
                    if (c == '#') break;
                    if (c == '"' || c == '\'') {
                        if (three) { quote = c; i += 2; } else active = c;
                    }
                }
            }
        }
        // A triple-quoted string still open at the end of the text makes every later line
        // ambiguous, so the whole file is rejected.
        if (quote != '\0') throw new InvalidDataException("Your Codex settings contain an unfinished text value. Correct it before installing.");
        return result;
    }

    /// <summary>
    /// JSON string escaping yields a double-quoted value, for example "C:\\dir" for a path with one
    /// backslash.
    /// </summary>
    static string Quote(string value) { return Json.Serialize(value); }
    /// <summary>
    /// Everything after the first equals sign, trimmed, so a trailing comment stays part of the
    /// value.
    /// </summary>
    static string Value(string line) { return line.Substring(line.IndexOf('=') + 1).Trim(); }
    /// <summary>
    /// Collapses any trailing blank lines into exactly one CRLF.
    /// </summary>
    static string Join(IEnumerable<Line> lines) { return string.Join("\r\n", lines.Select(line => line.Text)).TrimEnd('\r', '\n') + "\r\n"; }

    public static bool IsSelected(string configPath) {
        if (!File.Exists(configPath)) return false;
        // SingleOrDefault throws when the key appears more than once at the root.
        var value = Scan(File.ReadAllText(configPath)).SingleOrDefault(item => item.Key == "model_provider");
        return value != null && Regex.IsMatch(Value(value.Text), "^[\"']ixvelia-desktop[\"'](?:\\s*#.*)?$");
    }

    public static void Disconnect(string configPath, string statePath) {
        if (!File.Exists(statePath) || !IsSelected(configPath)) return;
        var state = Json.Deserialize<InstallState>(File.ReadAllText(statePath));
        string before = File.ReadAllText(configPath);
        // The result is discarded; the call only throws if the provider block was edited or is
        // malformed, and the block itself stays in the file.
        RemoveProvider(before, state);
        var lines = Scan(before);
        var restored = new List<string>();
        foreach (var key in Keys) {
            var item = lines.SingleOrDefault(value => value.Key == key);
            // A key is removed only when its value still equals what was installed, so a
            // user-changed value or an added trailing comment keeps the line; for example
            // Installed "\"ixvelia\"" matches model = "ixvelia".
            if (item == null || Value(item.Text) != state.Installed[key]) continue;
            lines.Remove(item);
            if (state.Previous[key] != null) restored.Add(state.Previous[key]);
        }
        if (File.ReadAllText(configPath) != before) throw new IOException("Codex settings changed. Try again.");
        // Restored original lines go first so they stay above any table header; the state file is
        // left in place.
        WriteAtomic(configPath, string.Join("\r\n", restored) + "\r\n" + Join(lines).TrimStart('\r', '\n'));
    }

    public static string ProviderBlock() {
        var pairs = new[] {
            "name = \"IXVELIA\"",
            "base_url = \"https://gateway.example/v1\"",
            "wire_api = \"responses\"",
            "requires_openai_auth = false",
            "supports_websockets = true",
            "",
            "[model_providers.ixvelia-desktop.gateway_oauth]",
            "authorization_url = \"https://gateway.example/oauth/codex/authorize\"",
            "token_url = \"https://gateway.example/api/oauth/codex/token\"",
            "client_id = \"YOUR_CLIENT_ID\"",
            "scopes = [\"ixvelia.inference\", \"offline_access\"]"
        };
        // Marker lines wrap the table so RemoveProvider can find and compare the whole block.
        return Begin + "\r\n[model_providers.ixvelia-desktop]\r\n" + string.Join("\r\n", pairs) + "\r\n" + End + "\r\n";
    }

    static string RemoveProvider(string source, InstallState state) {
        var lines = Scan(source);
        // Only Normal lines count, so marker text inside a multiline string is ignored.
        int begin = lines.FindIndex(line => line.Normal && line.Text.Trim() == Begin);
        int finish = lines.FindIndex(line => line.Normal && line.Text.Trim() == End);
        if (begin < 0 && finish < 0) return source;
        // Requires a known state plus exactly one begin and one end marker in that order before
        // anything is removed.
        if (state == null || begin < 0 || finish <= begin || lines.Count(line => line.Normal && line.Text.Trim() == Begin) != 1
            || lines.Count(line => line.Normal && line.Text.Trim() == End) != 1)
            throw new InvalidDataException("An existing IXVELIA provider section needs review before setup can change it.");
        // Rejoined with CRLF and a trailing CRLF, the same shape ProviderBlock produces, so an
        // untouched block compares equal.
        string current = string.Join("\r\n", lines.Skip(begin).Take(finish - begin + 1).Select(line => line.Text)) + "\r\n";
        if (current != state.ProviderBlock)
            throw new InvalidDataException("The IXVELIA provider settings were edited manually. Setup has preserved them.");
        lines.RemoveRange(begin, finish - begin + 1);
        return Join(lines);
    }

    public static string SelectedModel(string configPath) {
        if (!File.Exists(configPath)) return null;
        var selected = Scan(File.ReadAllText(configPath)).Where(line => line.Key == "model").ToList();
        if (selected.Count > 1) throw new InvalidDataException("Duplicate Codex model settings need review.");
        if (selected.Count == 0) return null;
        var match = Regex.Match(Value(selected[0].Text), "^[\"'](?<model>ixvelia-code|ixvelia|ixvelia-rock)[\"'](?:\\s*#.*)?$");
        return match.Success ? match.Groups["model"].Value : null;
    }

    public static bool SelectModel(string configPath, string statePath, string model) {
        if (!Models.Contains(model)) throw new InvalidDataException("Choose an available IXVELIA model.");
        if (!IsSelected(configPath)) return false;
        if (!File.Exists(statePath)) throw new InvalidDataException("Reconnect IXVELIA before changing its default model.");
        var state = Json.Deserialize<InstallState>(File.ReadAllText(statePath));
        if (state.Version != 1) throw new InvalidDataException("These IXVELIA settings need a newer connector.");
        string before = File.ReadAllText(configPath);
        RemoveProvider(before, state);
        var lines = Scan(before);
        var existing = lines.Where(line => line.Key == "model").ToList();
        // A value starting with triple quotes spans several lines, and removing only its first
        // line would corrupt the file.
        if (existing.Count > 1 || (existing.Count == 1 && Regex.IsMatch(Value(existing[0].Text), "^(\"\"\"|''')")))
            throw new InvalidDataException("The model setting needs review.");
        lines.RemoveAll(line => line.Key == "model");
        // Updating Installed lets Uninstall recognise and remove the new value; Previous is
        // untouched, so the pre-install line is still what gets restored.
        state.Installed["model"] = Quote(model);
        if (File.ReadAllText(configPath) != before) throw new IOException("Codex settings changed. Try again.");
        // State is written before the config, so the config never holds a value that the state
        // cannot undo.
        WriteAtomic(statePath, Json.Serialize(state));
        WriteAtomic(configPath, "model = " + Quote(model) + "\r\n" + Join(lines).TrimStart('\r', '\n'));
        return true;
    }

    public static InstallState Install(string configPath, string statePath, string catalogPath, string model = "ixvelia-code") {
        if (!Models.Contains(model)) throw new InvalidDataException("Choose an available IXVELIA model.");
        string source = File.Exists(configPath) ? File.ReadAllText(configPath) : "";
        InstallState state = File.Exists(statePath) ? Json.Deserialize<InstallState>(File.ReadAllText(statePath)) : null;
        if (state != null && state.Version != 1) throw new InvalidDataException("This IXVELIA setup version cannot update the installed settings.");
        // Takes out this code's own block from an earlier install so it can be rewritten; an
        // edited block throws here instead.
        string stripped = RemoveProvider(source, state);
        var lines = Scan(stripped);
        // After that, any remaining header for this provider name, including dotted subtables,
        // belongs to someone else.
        if (lines.Any(line => line.Normal && Regex.IsMatch(line.Text, "^\\s*\\[\\s*model_providers\\s*\\.\\s*[\"']?ixvelia-desktop(?:[\"']|\\s|\\.|\\])")))
            throw new InvalidDataException("An IXVELIA provider with this name already exists. Setup has preserved it.");
        bool creating = state == null;
        if (creating) state = new InstallState();
        var values = new Dictionary<string, string> {
            {"model", Quote(model)}, {"model_provider", Quote(Provider)},
            {"model_catalog_json", Quote(Path.GetFullPath(catalogPath))}
        };
        foreach (var key in Keys) {
            var existing = lines.Where(line => line.Key == key).ToList();
            if (existing.Count > 1) throw new InvalidDataException("Duplicate Codex model settings need review before installation.");
            if (existing.Count == 1 && Regex.IsMatch(Value(existing[0].Text), "^(\"\"\"|''')"))
                throw new InvalidDataException("A multiline model setting needs review before installation.");
            // When reinstalling while the provider is still selected, the lines on disk are this
            // code's own, so the originals saved earlier are kept instead of being overwritten.
            if (creating || !IsSelected(configPath)) state.Previous[key] = existing.Count == 0 ? null : existing[0].Text;
            lines.RemoveAll(line => line.Key == key);
            state.Installed[key] = values[key];
        }
        state.ProviderBlock = ProviderBlock();
        // Managed keys go first, before any table header, so they stay root-level keys.
        string head = string.Join("\r\n", Keys.Select(key => key + " = " + values[key])) + "\r\n\r\n";
        // The provider block is appended last; with no other content the result is head, one CRLF,
        // then the block.
        string final = head + Join(lines).TrimStart('\r', '\n') + "\r\n" + state.ProviderBlock;
        WriteAtomic(statePath, Json.Serialize(state));
        if (File.Exists(configPath) && File.ReadAllText(configPath) != source)
            throw new IOException("Codex settings changed during setup. Run setup again.");
        WriteAtomic(configPath, final);
        return state;
    }

    public static void Uninstall(string configPath, string statePath) {
        if (!File.Exists(statePath)) return;
        var state = Json.Deserialize<InstallState>(File.ReadAllText(statePath));
        // With no config there is nothing to restore, so only the state file is removed.
        if (!File.Exists(configPath)) { File.Delete(statePath); return; }
        string before = File.ReadAllText(configPath);
        string stripped = RemoveProvider(before, state);
        var lines = Scan(stripped);
        var restored = new List<string>();
        foreach (var key in Keys) {
            var current = lines.SingleOrDefault(item => item.Key == key);
            // Same match-and-restore rule as Disconnect, but on the text with the provider block
            // already taken out.
            if (current == null || Value(current.Text) != state.Installed[key]) continue;
            lines.Remove(current);
            if (state.Previous[key] != null) restored.Add(state.Previous[key]);
        }
        // Avoids a leading blank line when no original lines are restored.
        string final = (restored.Count == 0 ? "" : string.Join("\r\n", restored) + "\r\n") + Join(lines).TrimStart('\r', '\n');
        if (File.ReadAllText(configPath) != before) throw new IOException("Codex settings changed during removal. Try again.");
        WriteAtomic(configPath, final);
        // The state file is deleted only after the config write succeeds.
        File.Delete(statePath);
    }

    public static void WriteAtomic(string path, string text) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        // The temporary file sits beside the target with a random suffix, so concurrent writers do
        // not collide.
        string temporary = path + ".ixvelia-" + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            // Replace swaps an existing file in one step without a backup; Move handles a first
            // write.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
}
