/*
 * Checks the rules under the launcher's commands: trimming and checking player names and server
 * addresses, reading the release feed, accepting a published pack, parsing a publication and
 * merging it into a release, checking mods after an import, and fetching library artifacts through
 * a cache. The tests share the fixed Id and Sha values and use unqualified helpers such as Temp,
 * Zip, Jar and Quiet. Several refusal cases compare the exact message, so rewording a message in
 * the code under test breaks them.
 */
using Polyfills;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static Lorlelio.Tests.PlayTests;

namespace Lorlelio.Tests;

/// <summary>The rules the commands rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Id is a 22-character Drive id that the parsing accepts, while a five-letter one is refused
    /// below. Sha is 64 uppercase hex digits, so cases that pass it lowercased show that hashes
    /// come back uppercase.
    /// </summary>
    static readonly string Id = "abcdefghijklmnopqrstuv", Sha = new('A', 64);

    /// <summary>
    /// Surrounding spaces are trimmed, and a name in Cyrillic letters is refused with
    /// InvalidDataException instead of being returned.
    /// </summary>
    [Theory]
    [InlineData(" Steve_1 ", "Steve_1")]
    [InlineData("Стив", null)]
    public void PlayerName(string input, string? expected)
    {
        // A null expectation marks input that must throw.
        if (expected != null) Assert.Equal(expected, Settings.PlayerName(input));
        else Assert.Throws<InvalidDataException>(() => Settings.PlayerName(input));
    }

    /// <summary>
    /// Addresses are trimmed, lowercased and given port 25565 when none is set. An empty address
    /// stays empty, and IPv6 is written short inside brackets. A bracketed IPv4 address, a port
    /// above 65535, an all-number host that is not four parts, a part over 255, a leading hyphen
    /// and an empty label are refused.
    /// </summary>
    [Theory]
    [InlineData("", "")]
    [InlineData(" Play.Example.org ", "play.example.org:25565")]
    [InlineData("[0:0::1]:80", "[::1]:80")]
    [InlineData("[1.2.3.4]:80", null)]
    [InlineData("play.example.org:65536", null)]
    [InlineData("1.2.3", null)]
    [InlineData("123.456", null)]
    [InlineData("-play.example.org", null)]
    [InlineData("play..org", null)]
    public void ServerAddress(string input, string? expected)
    {
        if (expected != null) Assert.Equal(expected, Settings.ServerAddress(input));
        else Assert.Throws<InvalidDataException>(() => Settings.ServerAddress(input));
    }

    /// <summary>
    /// Builds a one-line feed around a Drive view link. The hash is lowercase b's, which the parse
    /// test expects back as uppercase B's. The $$ raw string makes doubled braces interpolate, so
    /// the JSON's single braces stay literal.
    /// </summary>
    static string Feed(string id, string server = "play.example.org:25565", string history = "") =>
        $$"""{"revision":"r2","downloadUrl":"https://drive.google.com/file/d/{{id}}/view","sha256":"{{new string('b', 64)}}","server":"{{server}}","buildName":"Сборка 2","buildNotes":"Обновление сборки, новые моды, ","history":[{{history}}]}""";

    [Fact]
    public void ReleaseParseReadsTheFeedAndRefusesAnInvalidOne()
    {
        // Adds 25 more history entries, r3 to r27, with two-digit days, so together with r2 the
        // feed lists 26.
        string items = string.Join(",", Enumerable.Range(3, 25).Select(i => $$"""{"revision":"r{{i}}","name":"Сборка {{i}}","notes":"","at":"2026-11-{{i:00}}T00:00:00Z"}"""));
        // The feed's own revision r2 is also listed in its history, which the Single check below
        // relies on.
        var release = Release.Parse(Feed(Id, history: """{"revision":"r2","name":"Сборка 2","notes":"Обновление сборки, новые моды","at":"2026-12-01T00:00:00Z"},""" + items));
        // The id is taken out of the view link, and the lowercase hash comes back uppercase.
        Assert.Equal((Id, new string('B', 64), "play.example.org:25565"), (release.DriveId, release.Hash, release.Server));
        // The whole Update record is compared, so name, notes and parsed time must all match.
        Assert.Equal(new Update("r2", "Сборка 2", "новые моды", DateTimeOffset.Parse("2026-12-01T00:00:00Z")), release.History[0]);
        // The history is capped: 26 entries go in and 20 come out.
        Assert.Equal(20, release.History.Length);
        Assert.Single(release.History, h => h.Name == "Сборка 2");
        // A feed naming the built-in release's Drive id parses to the built-in hash.
        Assert.Equal(Release.BuiltIn.Hash, Release.Parse(Feed(Release.BuiltIn.DriveId)).Hash);
        // A loopback server and a too-short id are each refused.
        Assert.Throws<InvalidDataException>(() => Release.Parse(Feed(Id, "127.0.0.1:25565")));
        Assert.Throws<InvalidDataException>(() => Release.Parse(Feed("short")));
    }

    /// <summary>
    /// A bare id, a view link, an open link and a direct-download link all give the same pack. An
    /// open link with two id values, a short hash and a name with a line break are each refused
    /// with their exact message.
    /// </summary>
    [Theory]
    [InlineData("abcdefghijklmnopqrstuv", null)]
    [InlineData("https://drive.google.com/file/d/abcdefghijklmnopqrstuv/view", null)]
    [InlineData("https://drive.google.com/open?id=abcdefghijklmnopqrstuv", null)]
    [InlineData("https://drive.usercontent.google.com/download?id=abcdefghijklmnopqrstuv&export=download", null)]
    [InlineData("https://drive.google.com/open?id=abcdefghijklmnopqrstuv&id=abcdefghijklmnopqrstuw", "Укажи ссылку на ZIP-файл на Google Диске или его идентификатор.")]
    [InlineData("abcdefghijklmnopqrstuv", "Проверь контрольную сумму SHA-256 архива.", "12AB")]
    [InlineData("abcdefghijklmnopqrstuv", "Укажи название сборки длиной до 64 символов без управляющих знаков.", null, "Сборка\n2")]
    public void PublishedPackFromInput(string link, string? refusal, string? hash = null, string name = "Сборка 2")
    {
        // Accepted cases pass a lowercase hash and a padded name, so the expected pack shows the
        // hash uppercased, the name trimmed and the time left at default.
        if (refusal != null) Assert.Equal(refusal, Assert.Throws<InvalidOperationException>(() => PublishedPack.FromInput(link, hash ?? Sha, name)).Message);
        else Assert.Equal(new PublishedPack(Id, Sha, "Сборка 2", default), PublishedPack.FromInput(link, Sha.ToLowerInvariant(), " Сборка 2 "));
    }

    /// <summary>
    /// An empty server and a public host with a port are valid. Loopback, the unspecified address,
    /// a localhost subdomain, a hex-looking last label and port 0 are not.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("play.example.org:25565", true)]
    [InlineData("127.0.0.1:25565", false)]
    [InlineData("0.0.0.0:25565", false)]
    [InlineData("game.localhost:25565", false)]
    [InlineData("game.0x1f:25565", false)]
    [InlineData("play.example.org:0", false)]
    public void PublicationServer(string server, bool valid) => Assert.Equal(valid, Publication.ValidServer(server));

    [Fact]
    public void PublicationParseNeedsVersionAndPackAndApplyKeepsAKnownRevision()
    {
        // Publication.Parse takes a JsonElement, so each case passes the root of a parsed
        // document.
        Publication Parse(string json) => Publication.Parse(JsonDocument.Parse(json).RootElement);
        // Version 0 with an empty server and a null pack equals Publication.Empty.
        Assert.Equal(Publication.Empty, Parse("""{"version":0,"server":"","pack":null}"""));
        // A missing pack and, on the next line, a missing version are each refused.
        Assert.Throws<InvalidOperationException>(() => Parse("""{"version":1,"server":""}"""));
        Assert.Throws<InvalidOperationException>(() => Parse("""{"server":"","pack":null}"""));
        // Port 1 is refused, while port 25565 on the same host is accepted in the Apply case
        // below.
        Assert.Throws<InvalidOperationException>(() => Parse("""{"version":0,"server":"play.example.org:1","pack":null}"""));

        // The project is the built-in release pointed at Id and Sha, so a pack with the same id
        // and hash matches it.
        var project = Release.BuiltIn with { DriveId = Id, Hash = Sha };
        var at = DateTimeOffset.Parse("2026-12-01T00:00:00Z");
        // With a matching pack and an empty publication server, the project's revision and server
        // are kept.
        var same = new Publication(3, "", new PublishedPack(Id, Sha, "Сборка", at)).Apply(project);
        Assert.Equal((project.Revision, project.Server), (same.Revision, same.Server));
        // The first history entry becomes the pack's entry under the project's revision, with a
        // fixed note, while the count stays the same.
        Assert.Equal(new Update(project.Revision, "Сборка", "Сборка от администрации AltaNo", at), same.History[0]);
        Assert.Equal(project.History.Length, same.History.Length);
        // A different hash makes a new revision, "pub-" plus the hash. The release takes the
        // publication's server and gains one history entry.
        var other = new Publication(4, "play.example.org:25565", new PublishedPack(Id, new string('C', 64), "Сборка", at)).Apply(project);
        Assert.Equal(("pub-" + new string('C', 64), "play.example.org:25565"), (other.Revision, other.Server));
        Assert.Equal(project.History.Length + 1, other.History.Length);
    }

    [Fact]
    public async Task InstalledModsAreCheckedAndAnOldModsFolderIsKept()
    {
        string home = Temp(), zip = Path.Combine(home, "pack.zip");
        var pack = new Modpack(home);
        var release = Release.BuiltIn with { DriveId = Id, Hash = "" };
        // The archive holds one jar inside mods/ and one at its root.
        File.WriteAllBytes(zip, Zip(("mods/altano-core.jar", Jar), ("altano-extra.jar", Jar)));
        await pack.ImportAsync(zip, release, Quiet, default);
        // The second import moves the first import's mods folder into a single backup folder,
        // which the Single check finds by its jar.
        await pack.ImportAsync(zip, release, Quiet, default);
        Assert.Single(Directory.GetDirectories(Path.Combine(home, "backup")), d => File.Exists(Path.Combine(d, "altano-core.jar")));
        string mods = Path.Combine(pack.Game, "mods"), core = Path.Combine(mods, "altano-core.jar");
        // The mods check passes right after an import.
        await pack.CheckModsAsync(release, Quiet, default);
        async Task Refused() => Assert.StartsWith("Файлы модов изменились.", (await Assert.ThrowsAsync<InvalidDataException>(() => pack.CheckModsAsync(release, Quiet, default))).Message);

        // An added jar, a changed byte and a deleted jar must each fail the check. Each change
        // except the last is undone before the next.
        File.WriteAllBytes(Path.Combine(mods, "added.jar"), Jar);
        await Refused();
        File.Delete(Path.Combine(mods, "added.jar"));
        var changed = File.ReadAllBytes(core);
        // Flipping one bit of the last byte changes the content but not the size.
        changed[changed.Length - 1] ^= 1;
        File.WriteAllBytes(core, changed);
        await Refused();
        File.Delete(core);
        await Refused();

        // With the local-pack id and no archive in place, install throws FileNotFoundException.
        var missing = release with { DriveId = LocalPack.DriveId, Hash = Sha };
        await Assert.ThrowsAsync<FileNotFoundException>(() => pack.InstallAsync(missing, Quiet, default));
    }

    [Fact]
    public async Task ArtifactsAreKeptCopiedOrDownloadedAndChecked()
    {
        byte[] good = Encoding.UTF8.GetBytes("library bytes");
        string Sha1(byte[] data) => Convert.ToHexStringLower(SHA1.HashData(data));
        byte[] served = good;
        // The server answers every request with status 200 and the current value of served, so
        // later lines can swap the body.
        using var server = new Loopback((_, _) => (200, served));
        var http = new HttpClient();
        string root = Temp(), cache = Temp();
        var artifact = new RuntimeInstaller.Artifact("libraries/a/b.jar", server.Address + "b.jar", Sha1(good), good.Length);
        string target = artifact.Location(root);
        // A relative path containing .. is refused.
        Assert.Throws<InvalidDataException>(() => (artifact with { Relative = "libraries/../b.jar" }).Location(root));

        // The first call downloads into root. The second finds the file already there. After the
        // move into the cache, the third copies it back, so only one request reaches the server.
        await artifact.EnsureAsync(root, cache, http, default);
        Assert.Equal(good, File.ReadAllBytes(target));
        await artifact.EnsureAsync(root, cache, http, default);
        Directory.CreateDirectory(Path.GetDirectoryName(artifact.Location(cache))!);
        File.Move(target, artifact.Location(cache));
        await artifact.EnsureAsync(root, cache, http, default);
        Assert.True(File.Exists(target));
        Assert.Single(server.Requests);

        // With both copies gone, the next calls must download again.
        File.Delete(target);
        File.Delete(artifact.Location(cache));
        // One extra byte is refused for its size.
        served = [.. good, 0];
        Assert.Equal("Сервер вернул неверный размер файла игры.", (await Assert.ThrowsAsync<InvalidDataException>(() => artifact.EnsureAsync(root, cache, http, default))).Message);
        // The same length with different bytes is refused by the SHA-1 check.
        served = Encoding.UTF8.GetBytes("LIBRARY BYTES");
        Assert.Equal("Файл игры не прошёл проверку целостности.", (await Assert.ThrowsAsync<InvalidDataException>(() => artifact.EnsureAsync(root, cache, http, default))).Message);
        // Neither failed download leaves a file behind in the target folder.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(target)!));
    }

    [Fact]
    public void ForgeFilesSkipTheLibrariesTheInstallerBundles()
    {
        // Builds a profile whose libraries each have a download artifact at the given path. With
        // four dollar signs, {{{{p}}}} is the interpolation.
        static byte[] Profile(params string[] paths) => Encoding.UTF8.GetBytes("""{"libraries":[""" + string.Join(",", paths.Select(p =>
            $$$$"""{"downloads":{"artifact":{"path":"{{{{p}}}}","url":"https://example.org/{{{{p}}}}","sha1":"00","size":1}}}""")) + "]}");
        string installer = Path.Combine(Temp(), "installer.jar");
        // The installer lists one.jar and bundled.jar in version.json and two.jar in
        // install_profile.json, and carries bundled.jar under maven/.
        File.WriteAllBytes(installer, Zip(("version.json", Profile("a/one.jar", "a/bundled.jar")), ("install_profile.json", Profile("b/two.jar")), ("maven/a/bundled.jar", Jar)));
        // Both lists are joined under libraries/ in order, dropping the jar the installer carries.
        Assert.Equal(["libraries/a/one.jar", "libraries/b/two.jar"], RuntimeInstaller.ForgeFiles(installer).Select(f => f.Relative));
    }
}
