/*
 * Builds the launch command of an installed version profile. Prepare reads
 * versions/{id}/{id}.json and the profile it inheritsFrom, puts both profiles' libraries (under the
 * Windows rules of RuntimeInstaller) and the game jar on the classpath, and fills the JVM and game
 * arguments of both with an offline player's values. It starts nothing. FindJava looks for a Java
 * 17 kept in the runtime folder's runtime/ subfolder.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorlelio;

internal static class Forge
{
    /// <summary>
    /// Checks runtime/ and each folder directly in it as JavaRuntime checks a runtime; null when
    /// none qualifies.
    /// </summary>
    public static string? FindJava(string runtimeDir)
    {
        string folder = Path.Combine(runtimeDir, "runtime");
        if (!Directory.Exists(folder)) return null;
        return Directory.EnumerateDirectories(folder).Prepend(folder).Select(JavaRuntime.FindJava).FirstOrDefault(java => java != null);
    }

    public static ProcessStartInfo Prepare(string runtimeDir, string versionId, string gameDir, string java, string nickname, int ramMb, string server, bool fullscreen)
    {
        JsonElement Load(string id)
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(runtimeDir, "versions", id, id + ".json")));
            return document.RootElement.Clone();
        }
        static string Text(JsonElement profile, string name) => Release.GetLimitedString(profile, name, 400);
        JsonElement child = Load(versionId);
        // The inherited profile comes first, so the child's main class and arguments follow it.
        var profiles = new List<JsonElement> { child };
        if (Text(child, "inheritsFrom") is { Length: > 0 } parent) profiles.Insert(0, Load(parent));
        string baseId = Text(profiles[0], "id") is { Length: > 0 } id ? id : versionId;
        string mainClass = profiles.Select(p => Text(p, "mainClass")).Last(name => name.Length > 0);
        string assetIndex = profiles.Select(p => p.TryGetProperty("assetIndex", out var index) ? Text(index, "id") : "").LastOrDefault(name => name.Length > 0) ?? "";
        var classpath = profiles.SelectMany(RuntimeInstaller.Libraries).Select(library => library.Location(runtimeDir))
            .Append(Path.Combine(runtimeDir, "versions", baseId, baseId + ".jar")).Distinct();
        bool quickPlay = server.Length > 0;
        var values = new Dictionary<string, string>
        {
            ["auth_player_name"] = nickname,
            ["auth_uuid"] = OfflineUuid(nickname),
            ["auth_access_token"] = "0",
            ["auth_xuid"] = "",
            ["clientid"] = "",
            ["user_type"] = "legacy",
            ["version_name"] = versionId,
            ["version_type"] = Text(child, "type") is { Length: > 0 } type ? type : "release",
            ["game_directory"] = gameDir,
            ["assets_root"] = Path.Combine(runtimeDir, "assets"),
            ["assets_index_name"] = assetIndex,
            ["library_directory"] = Path.Combine(runtimeDir, "libraries"),
            ["natives_directory"] = Path.Combine(runtimeDir, "versions", versionId, "natives"),
            ["classpath_separator"] = Path.PathSeparator.ToString(),
            ["classpath"] = string.Join(Path.PathSeparator.ToString(), classpath),
            ["launcher_name"] = "AltaNo",
            ["launcher_version"] = "2",
            ["version"] = versionId,
            ["quickPlayMultiplayer"] = server
        };
        IEnumerable<string> Arguments(string kind) => profiles
            .Where(p => p.TryGetProperty("arguments", out var all) && all.TryGetProperty(kind, out _))
            .SelectMany(p => p.GetProperty("arguments").GetProperty(kind).EnumerateArray())
            .Where(item => item.ValueKind == JsonValueKind.String || Allowed(item, quickPlay))
            .SelectMany(item => item.ValueKind == JsonValueKind.String ? [item.GetString()!]
                : item.GetProperty("value") is { ValueKind: JsonValueKind.Array } list ? list.EnumerateArray().Select(v => v.GetString()!) : [item.GetProperty("value").GetString()!])
            .Select(argument => Regex.Replace(argument, @"\$\{(\w+)\}", m => values.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value));
        var start = new ProcessStartInfo(java) { UseShellExecute = false, WorkingDirectory = gameDir };
        start.ArgumentList.Add($"-Xmx{ramMb}M");
        foreach (string argument in Arguments("jvm")) start.ArgumentList.Add(argument);
        start.ArgumentList.Add(mainClass);
        foreach (string argument in Arguments("game")) start.ArgumentList.Add(argument);
        if (fullscreen) start.ArgumentList.Add("--fullscreen");
        return start;
    }

    /// <summary>
    /// Standard rule lists: the last rule that matches decides. A rule matches Windows x64 and the
    /// one feature this launcher has, a multiplayer quick play when a server is set.
    /// </summary>
    static bool Allowed(JsonElement item, bool quickPlay) =>
        !item.TryGetProperty("rules", out var rules) || rules.EnumerateArray().Aggregate(false, (allowed, rule) =>
            Matches(rule, quickPlay) ? rule.GetProperty("action").GetString() == "allow" : allowed);

    static bool Matches(JsonElement rule, bool quickPlay) =>
        (!rule.TryGetProperty("os", out var os)
            || (!os.TryGetProperty("name", out var name) || name.GetString() == "windows")
            && (!os.TryGetProperty("arch", out var arch) || arch.GetString() == "x64"))
        && (!rule.TryGetProperty("features", out var features)
            || features.EnumerateObject().All(f => f.Value.ValueKind == (f.Name == "is_quick_play_multiplayer" && quickPlay ? JsonValueKind.True : JsonValueKind.False)));

    /// <summary>The name-based UUID (version 3) of "OfflinePlayer:" and the nickname, without dashes.</summary>
    static string OfflineUuid(string nickname)
    {
        byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + nickname));
        hash[6] = (byte)(hash[6] & 0x0f | 0x30);
        hash[8] = (byte)(hash[8] & 0x3f | 0x80);
        return Convert.ToHexStringLower(hash);
    }
}
