/*
 * Describes a downloadable client build and its update history, either as the fixed BuiltIn value
 * or as parsed from a JSON config fetched over HTTP. FetchAsync hands the response text to Parse,
 * which reads fields through GetLimitedString, builds a Release and returns it only when Valid
 * holds, otherwise throwing InvalidDataException. Pinned ties one drive id to the embedded digest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Lorlelio;

record Update(string Revision, string Name, string Notes, DateTimeOffset At);

record Release(string Revision, string DriveId, string Hash, string Server, string Maintenance, Update[] History)
{
    public const string Endpoint = "https://launcher-config.example/config";
    public const string Profile = "1.20.1-forge-47.4.28";
    private const string PinnedId = "1mf2C4gAI11Rh66i6DNSdGoHuG5AfxkNy";
    private const string Digest = "B87A256FBA1F185320A0F5DCF4F275868ED471A2F09301B08EA913F542E8A4A3";
    public static readonly Release BuiltIn = new("upd-1797002903522", PinnedId, Digest, "game.example:7338", "", [
        new("upd-1797002903522", "Обновление 1.3", "Зимний пропуск", DateTimeOffset.Parse("2026-12-11T15:28:31Z")),
        new("upd-1795184163980", "Обновление 1.2", "Обновление сборки", DateTimeOffset.Parse("2026-11-20T14:16:06Z")),
        new("upd-1794578949032", "Обновление 1.1", "", DateTimeOffset.Parse("2026-11-13T14:09:14Z"))
    ]);
    public string Download => "https://drive.usercontent.google.com/download?id=" + DriveId + "&export=download&confirm=t";
    public bool Pinned => DriveId == PinnedId;
    public string Key => Revision + "/" + DriveId + "/" + Hash;

    public static Release Parse(string text)
    {
        using JsonDocument document = JsonDocument.Parse(text);
        var root = document.RootElement;
        // Only a Google Drive file link yields an id; any other URL leaves it empty, which Valid
        // rejects because ids need 20 to 100 characters.
        Match match = Regex.Match(GetLimitedString(root, "downloadUrl", 400), @"\Ahttps://drive\.google\.com/file/d/([A-Za-z0-9_-]+)/");
        string id = match.Groups[1].Value;
        string revision = GetLimitedString(root, "revision", 120);
        static string Notes(string x) => Regex.Replace(x.TrimEnd(',', ' '), @"^Обновление сборки,\s*", "");
        List<Update> items = [];
        if (root.TryGetProperty("history", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            // At most 30 rows are read; rows whose time fails to parse or whose name is empty are
            // skipped.
            foreach (var row in list.EnumerateArray().Take(30))
            {
                if (!DateTimeOffset.TryParse(GetLimitedString(row, "at"), out var at)) continue;
                string name = GetLimitedString(row, "name", 64);
                if (name.Length > 0)
                    items.Add(new Update(GetLimitedString(row, "revision"), name, Notes(GetLimitedString(row, "notes", 700)), at));
            }
        }
        var saved = items.FirstOrDefault(e => e.Revision == revision);
        // The current build goes first, timed from the history row with the same revision or
        // DateTimeOffset.MinValue; since DistinctBy keeps the first of each (Name, Notes) pair, it
        // wins over an identical history row.
        items.Insert(0, new Update(revision, GetLimitedString(root, "buildName", 64) is { Length: > 0 } value ? value : "Сборка AltaNo", Notes(GetLimitedString(root, "buildNotes", 700)), saved?.At ?? DateTimeOffset.MinValue));
        // For the pinned id the embedded digest replaces any sha256 from the config; other hashes
        // are upper-cased to fit Valid and may be empty.
        Release result = new(revision, id, id == PinnedId ? Digest : GetLimitedString(root, "sha256", 120).ToUpperInvariant(), GetLimitedString(root, "server", 260), GetLimitedString(root, "maintenance", 500),
            items.DistinctBy(e => (e.Name, e.Notes)).Take(20).ToArray());
        return result.Valid ? result : throw new InvalidDataException("Сервис вернул неполные данные AltaNo.");
    }

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(9), MaxResponseContentBufferSize = 131072 };

    public static async Task<Release> FetchAsync(CancellationToken token)
    {
        try
        {
            return Parse(await Http.GetStringAsync(Endpoint, token));
        }
        catch (Exception error) when ((error is HttpRequestException or TaskCanceledException) && !token.IsCancellationRequested)
        {
            // One retry after a network failure or timeout; caller cancellation and Parse errors
            // propagate.
            return Parse(await Http.GetStringAsync(Endpoint, token));
        }
    }

    public bool Valid => DriveId is { } id && Revision is not null && Server is not null && Hash is not null &&
        Regex.IsMatch(id, @"\A[a-zA-Z0-9_-]{20,100}\z") && Regex.IsMatch(Revision, @"\A[A-Za-z0-9._-]{1,80}\z") &&
        (Pinned ? Hash == Digest : Hash.Length == 0 || Regex.IsMatch(Hash, @"\A[A-F0-9]{64}\z")) &&
        Regex.IsMatch(Server, @"\A[a-zA-Z0-9][a-zA-Z0-9.-]{0,250}:[0-9]{1,5}\z") &&
        Uri.TryCreate("http://" + Server, UriKind.Absolute, out var uri) && uri.Port > 0 && !uri.IsLoopback &&
        History is { Length: > 0 and <= 30 } && History.All(h => h?.Name is not null && h.Notes is not null) && Maintenance is not null;

    /// <summary>
    /// Trims the string property and cuts it to max characters, or returns an empty string when it
    /// is missing or not a string; a 70-character name with max 64 keeps its first 64.
    /// </summary>
    internal static string GetLimitedString(JsonElement row, string name, int max = 120)
    {
        return row.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString()!.Trim() is { Length: var count } text ? count <= max ? text : text[..max] : ""
            : "";
    }
}
