/*
 * Covers the page's remaining commands through Window. These are refresh with and without a
 * publication, a locally chosen zip and the switch back to the automatic pack, copy, the play
 * checks and confirmations, and cancel during the mod check. Some tests fill the home folder
 * through the callback given to Window. In the third test a Loopback on port 58060 holds the
 * site's answer, so the nickname can be changed while play waits. Replies are matched by type and,
 * where several states arrive, by a predicate on their fields.
 */
using System.Text.Json;
using static Lorlelio.Tests.Window;

namespace Lorlelio.Tests;

/// <summary>The page's other commands, through the window as the program joins it.</summary>
public class CommandTests
{
    [Fact]
    public void RefreshKeepsTheBuiltInReleaseWithoutTheFeedAndTakesTheSitesServer()
    {
        using var site = new Site();
        using var window = new Window();
        window.Post(new { cmd = "ready" });
        // The refreshed state is picked by its initial flag being false; with no feed it is not
        // live and keeps the built-in release key.
        var refreshed = window.Next("state", s => !s.GetProperty("initial").GetBoolean());
        Assert.False(refreshed.GetProperty("live").GetBoolean());
        Assert.True(refreshed.GetProperty("sharedOnline").GetBoolean());
        Assert.Equal(Release.BuiltIn.Key, Text(refreshed, "key"));

        // The publication has a server and a null pack, so the server changes while the release
        // key stays the built-in one.
        site.Publish("""{"version":1,"server":"play.example.org:25565","pack":null}""");
        window.Post(new { cmd = "refresh" });
        var state = window.Next("state", s => Text(s, "server") == "play.example.org:25565");
        Assert.Equal("play.example.org:25565", Text(state, "projectServer"));
        Assert.Equal(Release.BuiltIn.Key, Text(state, "key"));
    }

    [Fact]
    public void AChosenZipIsTheReleaseUntilAutoPackReturnsToTheProjectsPack()
    {
        LocalPack? chosen = null;
        // Prepares the home folder: stages a zip holding the required mod and saves it as the
        // selected pack.
        using var window = new Window(home =>
        {
            string zip = Path.Combine(home, "Моя сборка.zip");
            File.WriteAllBytes(zip, PlayTests.Zip(("mods/altano-core.jar", PlayTests.Jar)));
            chosen = new Modpack(home).StageLocalAsync(zip, PlayTests.Quiet, default).Result;
            Settings.Write(Path.Combine(home, "selected-pack.json"), chosen);
        });
        window.Post(new { cmd = "ready" });
        var state = window.Next("state");
        Assert.Equal("Моя сборка", Text(state, "localPack"));
        // The expected key is whatever LocalPack.Apply makes of the built-in release.
        Assert.Equal(chosen!.Apply(Release.BuiltIn).Key, Text(state, "key"));

        // autoPack clears the choice: the state has a null localPack and the built-in key, a
        // localPack message follows, and the selection file is removed.
        window.Post(new { cmd = "autoPack" });
        state = window.Next("state", s => s.GetProperty("localPack").ValueKind == JsonValueKind.Null);
        Assert.Equal(Release.BuiltIn.Key, Text(state, "key"));
        window.Next("localPack");
        Assert.False(File.Exists(Path.Combine(window.Home, "selected-pack.json")));
    }

    [Fact]
    public void CopyFillsTheClipboardAndPlayChecksTheNicknameAndAsksBeforeInstalling()
    {
        using var window = new Window();
        window.Post(new { cmd = "copy" });
        Assert.Equal("Адрес скопирован", Text(window.Next("notice"), "text"));
        // The copied address is game.example:7338, the same one PlayTests later sees passed to the
        // game for quick play.
        Assert.Equal("game.example:7338", Window.ClipboardText());

        // "no" has two characters, one short of the minimum of three.
        window.Post(new { cmd = "play", nickname = "no" });
        Assert.Equal("Ник должен содержать от 3 до 16 латинских букв, цифр или знаков _.", Text(window.Next("error"), "text"));

        // A first play with a valid nickname sends a state and a confirm with repair off; nothing
        // is installed yet.
        window.Post(new { cmd = "play", nickname = "Steve" });
        Assert.Equal(Release.BuiltIn.Key, Text(window.Next("state"), "key"));
        Assert.False(window.Next("confirm").GetProperty("repair").GetBoolean());
        // A confirmed value that does not match the current key ("upd-old/id/hash") only brings
        // another confirm.
        window.Post(new { cmd = "play", nickname = "Steve", confirmed = "upd-old/id/hash" });
        window.Next("confirm");
        window.Post(new { cmd = "repair" });
        Assert.True(window.Next("confirm").GetProperty("repair").GetBoolean());
        // None of the steps above started an install or the game.
        Assert.DoesNotContain(window.Seen, m => Text(m, "type") is "progress" or "playing");

        // A nickname cleared while play waits for the site's publication is refused, and play
        // still answers afterwards.
        using var answer = new ManualResetEventSlim();
        // Every request waits until answer is set, so play is left waiting for the site's reply.
        using var site = new Loopback((_, _) => { answer.Wait(); return Loopback.Json(404, "{}"); }, 58060);
        window.Post(new { cmd = "refresh" });
        window.Post(new { cmd = "play", nickname = "Steve", confirmed = Release.BuiltIn.Key });
        window.Next("lookup");
        window.Post(new { cmd = "remember", nickname = "" });
        // The pause lets the cleared nickname take effect before the site's reply is released.
        Thread.Sleep(500);
        answer.Set();
        Assert.StartsWith("Ник должен", Text(window.Next("error"), "text"));
        window.Post(new { cmd = "play", nickname = "Steve" });
        // This play gets up to 20 seconds for its confirm.
        window.Next("confirm", seconds: 20);
    }

    [Fact]
    public void CancelStopsTheModCheckBeforeTheGameStarts()
    {
        using var window = new Window(home =>
        {
            string mods = Directory.CreateDirectory(Path.Combine(home, "game", "mods")).FullName;
            // Places the game with a Java file of a single byte.
            PlayTests.Game(home, [1]);
            // A large installed mod keeps the check busy long enough to cancel it.
            using (var jar = File.Create(Path.Combine(mods, "altano-core.jar"))) jar.SetLength(4L << 30);
            Settings.Write(Path.Combine(mods, ".lorlelio.json"), new Installed(Release.BuiltIn.Key, "", [new("altano-core.jar", 4L << 30, new string('A', 64))]));
        });
        window.Post(new { cmd = "play", nickname = "Steve" });
        window.Next("progress");
        window.Post(new { cmd = "cancel" });
        Assert.Equal("Операция отменена", Text(window.Next("notice"), "text"));
        window.Next("idle");
        Assert.DoesNotContain(window.Seen, m => Text(m, "type") is "playing" or "error");
        // The 4 GiB file is deleted at the end so it does not stay in the temporary home.
        File.Delete(Path.Combine(window.Home, "game", "mods", "altano-core.jar"));
    }
}
