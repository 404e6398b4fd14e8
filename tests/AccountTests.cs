/*
 * Tests Account against a Loopback listener on port 58060, which answers from a per-test
 * dictionary keyed by request path and gives 404 with "{}" for any path it does not hold. The
 * mail-mode entry is preset because the account asks for it first, as the recorded requests show.
 * The first test walks through login, code confirmation and a session check, then inspects the raw
 * requests. The second checks which refusal texts are passed on to the caller and which are
 * replaced by one generic message.
 */
using System.Net;
using static Lorlelio.Tests.Loopback;

namespace Lorlelio.Tests;

public class AccountTests
{
    /// <summary>
    /// The generic message expected whenever a reply cannot be shown as the site sent it.
    /// </summary>
    const string InvalidReply = "Сайт вернул некорректный ответ. Проверь версию сервиса аккаунтов AltaNo.";
    /// <summary>
    /// Sixty-four-character strings of a single letter, used as the challenge key and the session
    /// token.
    /// </summary>
    static readonly string Key = new('c', 64), Token = new('d', 64);
    static readonly string Challenge = $$"""{"challenge":"{{Key}}","emailHint":"a***@example.org","expiresIn":600,"retryAfter":30,"testMode":true}""";
    readonly Dictionary<string, (int, byte[])> replies = new() { ["/api/mail-mode"] = Json(200, """{"testMode":true}""") };

    /// <summary>
    /// Loopback passes the path together with any query string, so a request that carries a query
    /// would miss the dictionary and get 404.
    /// </summary>
    Loopback Site() => new((path, _) => replies.TryGetValue(path, out var reply) ? reply : Json(404, "{}"), 58060);

    [Fact]
    public async Task SignInPostsJsonCarriesTheSessionAndReturnsReplyStatuses()
    {
        replies["/api/login"] = Json(202, Challenge);
        replies["/api/verify"] = Json(200, $$$"""{"token":"{{{Token}}}","user":{"nickname":"Alex","admin":true}}""");
        replies["/api/me"] = Json(401, """{"error":"Сессия истекла."}""");
        using var site = Site();
        var account = new Account("http://127.0.0.1:58060", new HttpClient());

        var prompt = await account.BeginAsync("login", "alex", "", "secret-pass", default);
        Assert.Equal(new MailPrompt("a***@example.org", 600, 30, true), prompt);
        // ConfirmAsync returns the nickname from the user object in the site's spelling, "Alex",
        // not the "alex" that was typed.
        Assert.Equal("Alex", await account.ConfirmAsync("123456", "", default));
        Assert.True(account.IsAdmin);
        // A 401 from /api/me makes VerifyAsync return null and drop the session, admin flag
        // included.
        Assert.Null(await account.VerifyAsync(default));
        // The refused session is gone, so a new sign-in may begin.
        Assert.False(account.IsAdmin);
        Assert.NotNull(await account.BeginAsync("login", "alex", "", "secret-pass", default));

        // Only the /api/me request carries the bearer token, and the login body holds just the
        // nickname and password, without the empty email.
        Assert.Equal(("GET", "/api/mail-mode", "", null), site.Requests[0]);
        Assert.Equal(("POST", "/api/login", """{"nickname":"alex","password":"secret-pass"}""", null), site.Requests[1]);
        Assert.Equal(("POST", "/api/verify", $$"""{"challenge":"{{Key}}","code":"123456"}""", null), site.Requests[2]);
        Assert.Equal(("GET", "/api/me", "", "Bearer " + Token), site.Requests[3]);
    }

    [Fact]
    public async Task RefusalsShowTheSiteTextUnlessItHoldsASecretOrIsNoObject()
    {
        using var site = Site();
        var account = new Account("http://127.0.0.1:58060", new HttpClient());
        // Sets the login reply and returns the InvalidOperationException, or a subclass of it,
        // that BeginAsync throws.
        async Task<Exception> Login(int status, string reply)
        {
            replies["/api/login"] = Json(status, reply);
            return await Assert.ThrowsAnyAsync<InvalidOperationException>(() => account.BeginAsync("login", "alex", "", "secret-pass", default));
        }
        Assert.Equal("Неверный ник или пароль.", (await Login(400, """{"error":"Неверный ник или пароль."}""")).Message);
        // A site message that repeats the password the user sent is not shown; the generic message
        // is shown instead.
        Assert.Equal(InvalidReply, (await Login(400, """{"error":"Пароль secret-pass не подходит."}""")).Message);
        // A JSON array is not an object, and a success status with a body that is not JSON is
        // refused just the same.
        Assert.Equal(InvalidReply, (await Login(429, "[]")).Message);
        Assert.Equal(InvalidReply, (await Login(202, "not json")).Message);

        replies["/api/login"] = Json(202, Challenge);
        await account.BeginAsync("login", "alex", "", "secret-pass", default);
        // A 410 Gone from verify raises InvalidChallengeException carrying the site's own text.
        replies["/api/verify"] = Json((int)HttpStatusCode.Gone, """{"error":"Код устарел. Запроси новый."}""");
        var gone = await Assert.ThrowsAsync<InvalidChallengeException>(() => account.ConfirmAsync("123456", "", default));
        Assert.Equal("Код устарел. Запроси новый.", gone.Message);
    }
}
