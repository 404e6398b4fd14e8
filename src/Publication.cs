/*
 * Validates what the site publishes (a server address and an archive reference with checksum and
 * name) and merges it into the local release. FromInput turns form fields into a PublishedPack,
 * and Parse accepts only site JSON that passes Valid. Apply then copies the server and pack into a
 * Release and keeps its update history.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorlelio;

/// <summary>Архив, опубликованный на сайте.</summary>
internal sealed record PublishedPack(string DriveId, string Sha256, string Name, DateTimeOffset At)
{
    /// <summary>
    /// Identifiers must be 20 to 100 URL-safe characters, matched over the whole string.
    /// </summary>
    static bool ValidId(string? id) => id is not null &&
        Regex.IsMatch(id, @"\A[A-Za-z0-9_-]{20,100}\z");

    /// <summary>
    /// A name must be 1 to 64 UTF-16 units and not blank, with no control, format, separator or
    /// lone surrogate code points. Runes read a lone surrogate as U+FFFD, so those are matched on
    /// the UTF-16 units.
    /// </summary>
    static bool ValidName(string? name) => name is not null && name.Length is > 0 and <= 64 &&
        name.Trim().Length > 0 && !name.EnumerateRunes().Any(c =>
            Rune.GetUnicodeCategory(c) is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                or UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate) &&
        !Regex.IsMatch(name, @"[\uD800-\uDBFF](?![\uDC00-\uDFFF])|(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]");

    /// <summary>
    /// Only upper-case hex passes, which is why FromInput upper-cases first; the built-in drive id
    /// is accepted solely with the built-in hash.
    /// </summary>
    static bool ValidHash(string id, string? hash) => hash is not null &&
        Regex.IsMatch(hash, @"\A[A-F0-9]{64}\z") &&
        (id != Release.BuiltIn.DriveId || hash == Release.BuiltIn.Hash);

    [System.Text.Json.Serialization.JsonIgnore]
    public bool Valid => ValidId(DriveId) && ValidHash(DriveId, Sha256) && ValidName(Name) && At != default;

    /// <summary>
    /// Accepts a bare id, a drive.google.com /file/d/ID link (optionally ending in view, edit or
    /// preview), or /open, /uc and usercontent /download links with exactly one id= parameter.
    /// Anything else yields an empty string, which ValidId then rejects.
    /// </summary>
    static string FileId(string link)
    {
        if (ValidId(link)) return link;
        if (link.Length > 2048 || link.Contains('\\') || link.Any(char.IsWhiteSpace) ||
            !Uri.TryCreate(link, UriKind.Absolute, out var uri) ||
            !uri.IsWellFormedOriginalString() || uri.Scheme != "https" ||
            !uri.IsDefaultPort || uri.UserInfo.Length != 0) return "";
        if (uri.Host == "drive.google.com")
        {
            var path = Regex.Match(uri.AbsolutePath,
                @"\A/file/d/([A-Za-z0-9_-]+)(?:/(?:view|edit|preview)?)?\z");
            if (path.Success) return path.Groups[1].Value;
            if (uri.AbsolutePath is not ("/open" or "/uc")) return "";
        }
        else if (uri.Host != "drive.usercontent.google.com" || uri.AbsolutePath != "/download") return "";
        var ids = uri.Query.TrimStart('?').Split('&')
            .Where(s => s.StartsWith("id=", StringComparison.Ordinal)).ToArray();
        // A query such as "id=A&id=B" has two matches and is refused rather than choosing one.
        return ids.Length == 1 ? ids[0][3..] : "";
    }

    public static PublishedPack? FromInput(string? downloadUrl, string hash, string name)
    {
        if (string.IsNullOrWhiteSpace(downloadUrl)) return null;
        var id = FileId(downloadUrl.Trim());
        if (!ValidId(id))
            throw new InvalidOperationException("Укажи ссылку на ZIP-файл на Google Диске или его идентификатор.");
        var checksum = hash.Trim().ToUpperInvariant();
        if (!ValidHash(id, checksum)) throw new InvalidOperationException("Проверь контрольную сумму SHA-256 архива.");
        if (!ValidName(name))
            throw new InvalidOperationException("Укажи название сборки длиной до 64 символов без управляющих знаков.");
        // The time is left at default for the caller to set; until then Valid is false for this
        // pack.
        return new(id, checksum, name.Trim(), default);
    }
}

/// <summary>Ответ Lorlelio: пустая публикация — это состояние «сейчас интеграция не установлена».</summary>
internal sealed record Publication(long Version, string Server, PublishedPack? Pack)
{
    public static readonly Publication Empty = new(0, "", null);
    internal static bool ValidServer(string server)
    {
        // An empty string means no server; otherwise the value must be host:port with a port from
        // 1 to 65535.
        if (server == "") return true;
        if (server is null) return false;
        var candidate = Regex.Match(server, @"\A([A-Za-z0-9.-]{1,251}):([1-9][0-9]{0,4})\z");
        if (!candidate.Success || int.Parse(candidate.Groups[2].Value) > 65535) return false;
        var host = candidate.Groups[1].Value.ToLowerInvariant();
        // An IP must print back exactly as written; loopback and the any-address are refused.
        if (System.Net.IPAddress.TryParse(host, out var ip)) return ip.ToString() == host &&
            !System.Net.IPAddress.IsLoopback(ip) && !ip.Equals(System.Net.IPAddress.Any);
        var labels = host.Split('.');
        var top = labels[^1];
        // A host whose last label is all digits or 0x hex is refused, as are localhost and
        // loopback.
        if (top is "localhost" or "loopback" || Regex.IsMatch(labels[^1], @"\A(?:[0-9]+|0x[0-9a-f]*)\z"))
            return false;
        return labels.All(label => label.Length is >= 1 and <= 63 && !label.StartsWith('-') && !label.EndsWith('-'));
    }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Valid => Version is >= 0 and <= 9_007_199_254_740_991 && ValidServer(Server) &&
        (Pack is null || Pack.Valid) && (Version > 0 || (Server == "" && Pack is null));

    internal static Publication Parse(JsonElement data)
    {
        try
        {
            // Both a numeric version and a pack property must be present before deserializing;
            // every failure, including a JsonException, ends in the same
            // InvalidOperationException.
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("version", out var version) &&
                version.ValueKind == JsonValueKind.Number && data.TryGetProperty("pack", out _) &&
                JsonSerializer.Deserialize<Publication>(data, Settings.Json) is { } result && result.Valid) return result;
        }
        catch (JsonException) { }
        throw new InvalidOperationException("Сайт вернул некорректные данные о публикации AltaNo.");
    }

    public Release Apply(Release project)
    {
        if (!Valid) throw new InvalidDataException("Проверь параметры публикации AltaNo.");
        var result = Server.Length == 0 ? project : project with { Server = Server };
        if (Pack is null) return result;
        // A pack that matches the current drive id and hash keeps the existing revision; otherwise
        // the revision becomes "pub-" plus the hash.
        var revision = project.DriveId == Pack.DriveId && project.Hash == Pack.Sha256
            ? project.Revision : "pub-" + Pack.Sha256;
        var item = new Update(revision, Pack.Name, "Сборка от администрации AltaNo", Pack.At);
        // The history drops any entry with the same revision, puts the new one first and keeps at
        // most 30.
        return result with { Revision = revision, DriveId = Pack.DriveId, Hash = Pack.Sha256,
            History = project.History.Where(x => x.Revision != revision).Prepend(item).Take(30).ToArray() };
    }
}
