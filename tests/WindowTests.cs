/*
 * Drives a real MainWindow through the Window harness by posting page commands and waiting for
 * replies. The tests cover the first state after ready, the checking and saving of settings, a
 * nickname refusal, and whether the served page holds a call for every command. Next skips
 * messages of other types, so each wait names a type, and a predicate where one type arrives more
 * than once.
 */
using System.Text.Json;

namespace Lorlelio.Tests;

public class WindowTests
{
    /// <summary>
    /// Reads settings.ram from a state message.
    /// </summary>
    static int Ram(JsonElement state) => state.GetProperty("settings").GetProperty("ram").GetInt32();

    [Fact]
    public void ReadyShowsTheBuiltInReleaseAndSettingsAreCheckedSavedAndResent()
    {
        using var window = new Window();
        window.Post(new { cmd = "ready" });
        var state = window.Next("state");
        // The first state after ready is marked initial and carries the built-in release's key and
        // history.
        Assert.True(state.GetProperty("initial").GetBoolean());
        Assert.Equal(Release.BuiltIn.Key, state.GetProperty("key").GetString());
        Assert.Equal("Обновление 1.3", state.GetProperty("history")[0].GetProperty("name").GetString());
        Assert.True(state.GetProperty("maxRam").GetInt32() >= 2048);

        // 2600 is refused with an error on the settings message, while 2560 is accepted below.
        window.Post(new { cmd = "save", settings = new { ram = 2600, fullscreen = true, minimize = false, serverOverride = "" } });
        Assert.Equal("Выбери объём памяти в настройках.", window.Next("settings").GetProperty("error").GetString());

        window.Post(new { cmd = "save", settings = new { ram = 2560, fullscreen = true, minimize = false, serverOverride = "Play.Example.org" } });
        // Waiting for ram 2560 skips any earlier state messages.
        var saved = window.Next("state", s => Ram(s) == 2560);
        Assert.Equal("play.example.org:25565", saved.GetProperty("server").GetString());
        Assert.False(window.Next("settings").TryGetProperty("error", out _));
        // The saved file keeps the fourth field empty and stores the normalised address in the
        // last one.
        Assert.Equal(new Settings(2560, true, false, "", "play.example.org:25565"), Settings.Read<Settings>(Path.Combine(window.Home, "settings.json")));

        // A two-letter nickname is refused with an error message.
        window.Post(new { cmd = "remember", nickname = "no" });
        Assert.Equal("Ник должен содержать от 3 до 16 латинских букв, цифр или знаков _.", window.Next("error").GetProperty("text").GetString());
    }

    [Fact]
    public void ThePageComesFromTheExeAndSendsEveryCommand()
    {
        using var window = new Window();
        // The page comes from the window's loopback address. Every command must appear in it as
        // cmd: 'name', and a missing file must fail.
        string page = window.Get("/ui/index.html");
        foreach (string command in new[] { "ready", "remember", "save", "play", "repair", "cancel", "refresh", "chooseZip", "autoPack",
            "login", "register", "recover", "resend", "verify", "logout", "cancelAuth", "openInbox", "forum", "loadAdmin", "hashZip",
            "publish", "minimize", "close", "copy", "folder", "logs" })
            Assert.Contains($"cmd: '{command}'", page);
        Assert.ThrowsAny<Exception>(() => window.Get("/ui/missing.js"));
    }
}
