/*
 * Checks Forge.Prepare, which joins a mod profile with the base profile it inherits from and
 * builds the process start for Java. The profiles are written as versions/<id>/<id>.json under a
 * temporary root, with libraries and arguments gated by OS and feature rules. The expected
 * argument list shows Windows entries kept and macOS entries dropped. It also shows the demo
 * feature left out, and quick play and fullscreen added only when asked for.
 */
using Polyfills;

namespace Lorlelio.Tests;

public class ForgeTests
{
    /// <summary>
    /// The name and the artifact path are the same text; rules are spliced in before downloads, so
    /// a rules fragment must end with a comma.
    /// </summary>
    static string Library(string path, string rules = "") =>
        $$$$"""{"name":"{{{{path}}}}",{{{{rules}}}}"downloads":{"artifact":{"path":"{{{{path}}}}","url":"https://example.org/{{{{path}}}}","sha1":"00","size":1}}}""";

    [Fact]
    public void PrepareJoinsBothProfilesUnderTheWindowsRules()
    {
        string root = PlayTests.Temp();
        void Profile(string id, string json) => File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "versions", id)).FullName, id + ".json"), json);
        string osx = """ "rules":[{"action":"allow","os":{"name":"osx"}}], """, windows = """ "rules":[{"action":"allow","os":{"name":"windows"}}], """;
        Profile("base", $$$"""
            {"id":"base","type":"release","mainClass":"net.Main","assetIndex":{"id":"5"},
             "libraries":[{{{Library("a/a.jar")}}},{{{Library("mac/m.jar", osx)}}}],
             "arguments":{"jvm":["-cp","${classpath}",{ {{{osx}}} "value":"-XstartOnFirstThread"}],
              "game":["--username","${auth_player_name}","--uuid","${auth_uuid}","--gameDir","${game_directory}","--assetIndex","${assets_index_name}",
               { "rules":[{"action":"allow","features":{"is_quick_play_multiplayer":true}}],"value":["--quickPlayMultiplayer","${quickPlayMultiplayer}"]},
               { "rules":[{"action":"allow","features":{"is_demo_user":true}}],"value":"--demo"}]}}
            """);
        Profile("mod", $$$"""
            {"id":"mod","inheritsFrom":"base","mainClass":"mod.Boot","libraries":[{{{Library("b/b.jar", windows)}}}],
             "arguments":{"jvm":["-DlibraryDirectory=${library_directory}"],"game":["--launchTarget","client"]}}
            """);
        string Lib(string path) => Path.Combine(root, "libraries", path.Replace('/', Path.DirectorySeparatorChar));
        // The expected classpath holds the base library, then the mod's Windows library, then the
        // base game jar; the macOS library is not in it.
        string classpath = string.Join(Path.PathSeparator.ToString(), Lib("a/a.jar"), Lib("b/b.jar"), Path.Combine(root, "versions", "base", "base.jar"));
        string game = Path.Combine(root, "game");

        // The memory of 3072 becomes -Xmx3072M at the front; the mod's JVM arguments follow the
        // base ones, and the mod's main class replaces the base one.
        var start = Forge.Prepare(root, "mod", game, "java.exe", "Steve", 3072, "play.example.org:25565", true);
        Assert.Equal("java.exe", start.FileName);
        Assert.False(start.UseShellExecute);
        Assert.Equal(game, start.WorkingDirectory);
        // Index 8 is the value after --uuid; the pattern asks for 32 lowercase hex digits with
        // version digit 3 and a variant digit from 8 to b, with no dashes.
        string uuid = start.ArgumentList[8];
        Assert.Matches("\\A[0-9a-f]{12}3[0-9a-f]{3}[89ab][0-9a-f]{15}\\z", uuid);
        Assert.Equal(["-Xmx3072M", "-cp", classpath, "-DlibraryDirectory=" + Path.Combine(root, "libraries"), "mod.Boot",
            "--username", "Steve", "--uuid", uuid, "--gameDir", game, "--assetIndex", "5",
            "--quickPlayMultiplayer", "play.example.org:25565", "--launchTarget", "client", "--fullscreen"], start.ArgumentList);

        // With no server and fullscreen off, both the quick-play pair and the fullscreen flag are
        // left out, and the different nickname gives a different uuid.
        var plain = Forge.Prepare(root, "mod", game, "java.exe", "Alex", 2048, "", false);
        Assert.DoesNotContain("--quickPlayMultiplayer", plain.ArgumentList);
        Assert.DoesNotContain("--fullscreen", plain.ArgumentList);
        Assert.NotEqual(uuid, plain.ArgumentList[8]);
    }
}
