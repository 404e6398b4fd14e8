/*
 * Holds helpers that other test classes share: temporary folders, in-memory zips, a minimal jar, a
 * Java folder laid out for JavaRuntime, and the game placed in a home. It also holds tests of play
 * from install to game exit, Java reuse, the server status ping and pack refusals. Play runs
 * through Window as in the command tests, and the status ping is answered by a raw TcpListener.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Lorlelio.Tests;

public class PlayTests
{
    /// <summary>
    /// A Progress with no handler, so reports go nowhere.
    /// </summary>
    public static readonly IProgress<(string, double)> Quiet = new Progress<(string, double)>();
    /// <summary>
    /// Each call makes a new folder under the temp path, named with a GUID in N format.
    /// </summary>
    public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lorlelio-" + Guid.NewGuid().ToString("N"))).FullName;

    public static byte[] Zip(params (string Name, byte[] Data)[] files)
    {
        var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after the archive is disposed, and disposing the
        // archive finishes the zip before ToArray copies it.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (name, data) in files)
                using (var entry = zip.CreateEntry(name).Open()) entry.Write(data, 0, data.Length);
        return buffer.ToArray();
    }

    /// <summary>
    /// The smallest jar the tests need: a zip holding only a manifest.
    /// </summary>
    public static readonly byte[] Jar = Zip(("META-INF/MANIFEST.MF", Encoding.UTF8.GetBytes("Manifest-Version: 1.0\n")));

    /// <summary>A Windows x64 Java 17 folder as JavaRuntime checks one.</summary>
    public static string Jre(string folder, byte[] java, string os = "Windows")
    {
        Directory.CreateDirectory(Path.Combine(folder, "bin", "server"));
        Directory.CreateDirectory(Path.Combine(folder, "lib"));
        // The release file gives version, OS and architecture; the os parameter lets a test make a
        // Java that is not for Windows.
        File.WriteAllText(Path.Combine(folder, "release"), $"JAVA_VERSION=\"17.0.13\"\nOS_NAME=\"{os}\"\nOS_ARCH=\"x86_64\"\n");
        File.WriteAllText(Path.Combine(folder, "bin", "server", "jvm.dll"), "jvm");
        File.WriteAllText(Path.Combine(folder, "lib", "modules"), "modules");
        File.WriteAllBytes(Path.Combine(folder, "bin", "java.exe"), java);
        return Path.Combine(folder, "bin", "java.exe");
    }

    /// <summary>The game stand-in placed in the launcher's runtime folder, with a Java kept there.</summary>
    public static string Game(string home, byte[] java)
    {
        string runtime = Path.Combine(home, "minecraft");
        // Runs the placement script with bash on the runtime folder and expects exit code 0.
        Assert.Equal(0, Site.Run(Site.Stub("minecraft/place.sh") + " " + runtime, "bash"));
        return Jre(Path.Combine(runtime, "runtime", "jre"), java);
    }

    [Fact]
    public void PlayInstallsALocalPackStartsTheGameAndReportsAFailedExit()
    {
        string java = "";
        using var window = new Window(home =>
        {
            java = Game(home, File.ReadAllBytes(Site.Build("java", "java.exe")));
            string zip = Path.Combine(home, "Моя сборка.zip");
            File.WriteAllBytes(zip, Zip(("mods/altano-core.jar", Jar)));
            Settings.Write(Path.Combine(home, "selected-pack.json"), new Modpack(home).StageLocalAsync(zip, Quiet, default).Result);
            // The test later expects -Xmx3072M and --fullscreen, which these first two settings
            // produce.
            Settings.Write(Path.Combine(home, "settings.json"), new Settings(3072, true, false, "", ""));
        });
        window.Post(new { cmd = "play", nickname = "Steve" });
        // The key from the state is sent back as the confirmation.
        string key = window.Next("state").GetProperty("key").GetString()!;
        Assert.False(window.Next("confirm").GetProperty("repair").GetBoolean());
        window.Post(new { cmd = "play", nickname = "Steve", confirmed = key });
        window.Next("playing");
        window.Next("idle");
        Assert.DoesNotContain(window.Seen, m => m.GetProperty("type").GetString() == "error");
        // The log lines are joined with spaces so that argument pairs can be searched as one
        // string.
        var line = string.Join(" ", File.ReadAllLines(Path.Combine(window.Home, "game", "logs", "latest.log")));
        Assert.Contains("-Xmx3072M", line);
        Assert.Contains("--username Steve", line);
        Assert.Contains("--quickPlayMultiplayer game.example:7338", line);
        Assert.EndsWith("--fullscreen", line);
        Assert.True(File.Exists(Path.Combine(window.Home, "game", "mods", "altano-core.jar")));

        // Java is replaced by a shell script that exits with 3, and chmod makes it runnable.
        File.WriteAllText(java, "#!/bin/sh\nexit 3\n");
        Assert.Equal(0, Site.Run("+x " + java, "chmod"));
        window.Post(new { cmd = "play", nickname = "Steve" });
        window.Next("idle");
        // The error arrives after idle and starts with the game's exit code.
        Assert.StartsWith("Minecraft завершился с кодом 3.", window.Next("error").GetProperty("text").GetString());
    }

    [Fact]
    public async Task JavaIsReusedFromItsFolderWhenItIsAWindowsJava17()
    {
        string root = Temp();
        // An empty root gives null, a Linux Java is passed over, and a Windows Java 17 is found;
        // EnsureAsync returns that same path.
        Assert.Null(Forge.FindJava(root));
        Jre(Path.Combine(root, "runtime", "linux"), [1], "Linux");
        Assert.Null(Forge.FindJava(root));
        string kept = Jre(Path.Combine(root, "runtime", "windows"), [1]);
        Assert.Equal(kept, Forge.FindJava(root));
        Assert.Equal(kept, await JavaRuntime.EnsureAsync(Path.Combine(root, "runtime"), Quiet, default));
    }

    [Fact]
    public async Task TheStatusPingReadsPlayersAndCapacityAndRefusesABadReply()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // One framed reply: the first byte is the text length plus 2 (packet id and string
        // length), then the id, the length and the JSON; single length bytes are enough because
        // the status text is 34 bytes long. The loop then reads until the client closes.
        Task Answer(byte id, string json) => Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            byte[] text = Encoding.UTF8.GetBytes(json), reply = [(byte)(text.Length + 2), id, (byte)text.Length, .. text];
            await stream.WriteAsync(reply, 0, reply.Length);
            while (await stream.ReadAsync(new byte[64], 0, 64) > 0) { }
        });
        const string Status = """{"players":{"max":40,"online":5}}""";
        var answered = Answer(0, Status);
        var online = await Online.CheckAsync("127.0.0.1:" + port, default);
        Assert.Equal((5, 40), (online.Players, online.Capacity));
        await answered;
        // Packet id 1 instead of 0 makes CheckAsync throw InvalidDataException.
        answered = Answer(1, Status);
        await Assert.ThrowsAsync<InvalidDataException>(() => Online.CheckAsync("127.0.0.1:" + port, default));
        listener.Stop();
    }

    [Fact]
    public async Task APackNeedsAnAltanoJarNoParentPathAndTheReleaseHash()
    {
        string home = Temp();
        var pack = new Modpack(home);
        async Task<string> Refused(byte[] archive, Release? release = null)
        {
            string path = Path.Combine(home, "pack.zip");
            File.WriteAllBytes(path, archive);
            // Without a release the archive goes through StageLocalAsync; with one, through
            // ImportAsync.
            return (await Assert.ThrowsAsync<InvalidDataException>(() => release == null ? pack.StageLocalAsync(path, Quiet, default) : pack.ImportAsync(path, release, Quiet, default))).Message;
        }
        Assert.Equal("В архиве отсутствует мод AltaNo.", await Refused(Zip(("mods/other.jar", Jar))));
        Assert.Equal("Недопустимый путь или размер файла в сборке.", await Refused(Zip(("mods/../altano-core.jar", Jar))));
        var release = Release.BuiltIn with { DriveId = new string('x', 20), Hash = new string('A', 64) };
        Assert.Equal("Контрольная сумма сборки не совпала. Установка остановлена.", await Refused(Zip(("mods/altano-core.jar", Jar)), release));
        // No game/mods folder exists after the three refusals.
        Assert.False(Directory.Exists(Path.Combine(home, "game", "mods")));
    }
}
