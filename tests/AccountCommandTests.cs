/*
 * Drives the account commands end to end: each test posts page commands to a Window and reads its
 * replies by message type, while a Site object supplies the mail codes and grants the admin role.
 * The first test registers an account, signs in again after the admin grant, loads the admin item
 * and publishes a release, then checks the state the page receives. The second test checks that a
 * refused code leaves the challenge open, and that recovery sets a new password. Commands are
 * posted in the order a user would take them, and both objects are disposed by using.
 */
using System.Text.Json;
using static Lorlelio.Tests.Window;

namespace Lorlelio.Tests;

/// <summary>The account and admin commands, from the page to the site stand-in and back.</summary>
public class AccountCommandTests
{
    [Fact]
    public void ANewAccountIsSignedOutUntilMadeAdminThenPublishes()
    {
        using var site = new Site();
        using var window = new Window();
        window.Post(new { cmd = "ready" });
        window.Post(new { cmd = "register", nickname = "Owner_1", email = "owner@example.org", password = "first-pass" });
        var code = window.Next("authCode");
        Assert.True(code.GetProperty("localInbox").GetBoolean());
        // The expected hint keeps the first letter of the address before the at sign and the whole
        // domain: "owner" becomes "o***".
        Assert.Equal("o***@example.org", Text(code.GetProperty("prompt"), "emailHint"));
        window.Post(new { cmd = "verify", code = Site.Code("Owner_1") });
        // Registration ends with an identity message whose restart flag is set, and its error text
        // carries the account-created notice instead of a signed-in player.
        var created = window.Next("identity", m => m.GetProperty("restart").GetBoolean());
        Assert.StartsWith("Аккаунт создан.", Text(created, "error"));

        // The admin role is granted on the site between sessions, so the test signs in again to
        // pick it up.
        site.Admin("Owner_1");
        // The login uses "owner_1" in lower case, and the identity reports "Owner_1", so the
        // nickname is matched without regard to case and the stored spelling comes back.
        window.Post(new { cmd = "login", nickname = "owner_1", password = "first-pass" });
        window.Next("authCode");
        window.Post(new { cmd = "verify", code = Site.Code("Owner_1") });
        Assert.Equal("Owner_1", Text(window.Next("identity", m => m.GetProperty("player").ValueKind == JsonValueKind.String), "player"));

        window.Post(new { cmd = "loadAdmin" });
        // Before any publication the admin item is at version 0, which the publish command then
        // sends as the version it edits.
        Assert.Equal(0, window.Next("admin").GetProperty("item").GetProperty("version").GetInt64());
        // The server is given in mixed case and the download link is a Drive view link; the state
        // that follows has the lowercased server and the file id cut from the link.
        window.Post(new { cmd = "publish", version = 0, server = "Play.Example.org:25565", downloadUrl = "https://drive.google.com/file/d/abcdefghijklmnopqrstuv/view", hash = new string('a', 64), name = "Сборка 2" });
        var state = window.Next("state", s => Text(s, "server") == "play.example.org:25565");
        Assert.Equal("abcdefghijklmnopqrstuv", Text(state, "driveId"));
        Assert.Equal("Сборка 2", Text(state.GetProperty("history")[0], "name"));
        // After the state, a second admin message confirms the save with the version raised from 0
        // to 1.
        var saved = window.Next("admin");
        Assert.True(saved.GetProperty("saved").GetBoolean());
        Assert.Equal(1, saved.GetProperty("item").GetProperty("version").GetInt64());
    }

    [Fact]
    public void AWrongCodeKeepsTheChallengeAndRecoverySetsANewPassword()
    {
        using var site = new Site();
        using var window = new Window();
        window.Post(new { cmd = "register", nickname = "Player_2", email = "player@example.org", password = "first-pass" });
        window.Next("authCode");
        window.Post(new { cmd = "verify", code = Site.Code("Player_2") });
        window.Next("identity", m => m.GetProperty("restart").GetBoolean());

        // Recovery accepts the email in a different case from the one used at registration.
        window.Post(new { cmd = "recover", nickname = "Player_2", email = "PLAYER@example.org" });
        window.Next("authCode");
        // The wrong code only has to differ from the right one: it is "000000" unless the right
        // code is "000000", and then it is "111111".
        string right = Site.Code("Player_2"), wrong = right == "000000" ? "111111" : "000000";
        window.Post(new { cmd = "verify", code = wrong, password = "second-pass" });
        Assert.Equal("Неверный код.", Text(window.Next("identity"), "error"));
        // The same challenge still accepts the right code after a refused one, so no new code has
        // to be requested.
        window.Post(new { cmd = "verify", code = right, password = "second-pass" });
        window.Next("passwordChanged");

        // The old password is refused once recovery has set the new one.
        window.Post(new { cmd = "login", nickname = "Player_2", password = "first-pass" });
        Assert.Equal("Неверный ник или пароль.", Text(window.Next("identity"), "error"));
        window.Post(new { cmd = "login", nickname = "Player_2", password = "second-pass" });
        window.Next("authCode");
    }
}
