/*
 * Launcher settings persisted as JSON, with validators that normalise a player name and a server
 * address. Write replaces the file through a temporary copy, and Read returns the type's default
 * instead of throwing when the file is absent, too large or malformed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorlelio;

sealed record Settings(
    int Ram = 4096,
    bool Fullscreen = false,
    bool Minimize = true,
    string Nickname = "",
    string ServerOverride = ""
)
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string PlayerName(string input)
    {
        string value = input?.Trim() ?? "";
        if (!Regex.IsMatch(value, @"\A[A-Za-z0-9_]{3,16}\z"))
            throw new InvalidDataException("Ник должен содержать от 3 до 16 латинских букв, цифр или знаков _.");
        return value;
    }

    public static string ServerAddress(string input)
    {
        string raw = input?.Trim() ?? "";
        if (raw.Length == 0)
            return "";
        // A bracketed IPv6 literal or a name/IPv4 text with optional port; without a port,
        // "Play.Example.org" becomes "play.example.org:25565".
        Match match = Regex.Match(raw, @"\A(\[[0-9A-Fa-f:.]{2,45}\]|[A-Za-z0-9.-]{1,253})(?::([0-9]{1,5}))?\z");
        if (!match.Success)
            throw new InvalidDataException("Проверь адрес сервера. Укажи IP или домен и при необходимости порт от 1 до 65535.");
        int port = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 25565;
        if (port is < 1 or > 65535)
            throw new InvalidDataException("Проверь адрес сервера. Укажи IP или домен и при необходимости порт от 1 до 65535.");
        string host = match.Groups[1].Value.ToLowerInvariant();
        if (host.StartsWith('['))
        {
            if (!IPAddress.TryParse(host[1..^1], out IPAddress check) ||
                check.AddressFamily != AddressFamily.InterNetworkV6)
                throw new InvalidDataException("Проверь адрес сервера. Укажи IP или домен и при необходимости порт от 1 до 65535.");
            // Canonical form, e.g. [0:0:0:0:0:0:0:1] becomes [::1].
            host = $"[{check}]";
        }
        else if (IPAddress.TryParse(host, out IPAddress address))
        {
            // IPv4 text must already equal its canonical form.
            if (address.ToString() != host)
                throw new InvalidDataException("Проверь адрес сервера. Укажи IP или домен и при необходимости порт от 1 до 65535.");
        }
        else if (host.All(c => c == '.' || char.IsAsciiDigit(c)) ||
                 host.Split('.').Any(label => label.Length is 0 or > 63 || label.StartsWith('-') || label.EndsWith('-')))
        {
            // Rejects all-digit hosts that did not parse as IPv4, and names with an empty,
            // over-63-character or hyphen-edged label, such as a..b.
            throw new InvalidDataException("Проверь адрес сервера. Укажи IP или домен и при необходимости порт от 1 до 65535.");
        }
        return $"{host}:{port}";
    }

    public static void Write<T>(string path, T data)
    {
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(data, Json));
        // An interrupted write leaves the previous file intact.
        File.Move(path + ".tmp", path, true);
    }

    public static T Read<T>(string path)
    {
        try
        {
            var file = new FileInfo(path);
            if (file is { Exists: true, Length: < 262144 })
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
        // Null for reference types.
        return default;
    }
}
