/*
 * Drives the launcher's account flow against one HTTPS site or a fixed loopback address. Sign-up,
 * sign-in and recovery first check that the service is in test mail mode. They then keep the
 * returned challenge in pending until ConfirmAsync or ResendAsync uses it. A confirmed sign-in
 * stores the session key and admin flag, which VerifyAsync, SignOutAsync and PublishAsync read,
 * and BeginAsync refuses to run while a session exists. Every reply is checked field by field, and
 * any unexpected shape becomes an InvalidOperationException with the shared invalid-reply message.
 */
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorlelio;

/// <summary>
/// Returned after a code is mailed; ReadChallenge guarantees ExpiresIn is 1 to 86400 seconds and
/// RetryAfter is 0 to 86400.
/// </summary>
internal sealed record MailPrompt(string EmailHint, int ExpiresIn, int RetryAfter, bool TestMode);

internal sealed class InvalidChallengeException : InvalidOperationException
{
    public InvalidChallengeException(string message) : base(message)
    {
    }
}

internal sealed partial class Account
{
    /// <summary>
    /// The only plain-HTTP address Site accepts; IsLocal compares against it.
    /// </summary>
    private const string LocalSite = "http://127.0.0.1:58060";
    private const string InvalidReply = "Сайт вернул некорректный ответ. Проверь версию сервиса аккаунтов AltaNo.";

    /// <summary>
    /// Redirects and cookies are off, so a 3xx reply comes back as a status instead of being
    /// followed. A buffered response larger than 32768 bytes fails rather than being read.
    /// </summary>
    private static readonly HttpClient Network = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromSeconds(15),
        MaxResponseContentBufferSize = 32768
    };

    private readonly HttpClient http;
    /// <summary>
    /// Set only by ReadChallenge; cleared by BeginAsync, a successful ConfirmAsync, CancelPending
    /// and SignOutAsync.
    /// </summary>
    private Challenge? pending;
    /// <summary>
    /// A non-null value means signed in; it holds only a key that passed KeyValid.
    /// </summary>
    private string? session;

    public string SiteUrl { get; }

    public bool IsLocal => SiteUrl == LocalSite;

    public bool IsAdmin { get; private set; }

    /// <summary>
    /// A non-local address in the assembly metadata wins. Otherwise altano-site.txt next to the
    /// executable decides, and a missing file falls back to the loopback site.
    /// </summary>
    public Account()
        : this(ReadSite(
            Path.Combine(AppContext.BaseDirectory, "altano-site.txt"),
            Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "LorlelioSiteUrl")?.Value), Network)
    {
    }

    internal Account(string site, HttpClient client)
    {
        SiteUrl = Site(site);
        http = client;
    }

    internal static string ReadSite(string path, string? builtIn)
    {
        if (!string.IsNullOrWhiteSpace(builtIn))
        {
            string site = Site(builtIn);
            if (site != LocalSite)
                return site;
        }
        try
        {
            return Site(File.ReadAllText(path));
        }
        catch (FileNotFoundException)
        {
            return LocalSite;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            throw new InvalidOperationException("Не удалось прочитать адрес сайта из altano-site.txt.");
        }
    }

    private static string Site(string address)
    {
        address = address.Trim();
        if (address == LocalSite || address == LocalSite + "/")
            return LocalSite;
        if (address.Length <= 2048
            && Regex.IsMatch(address, @"\Ahttps://[^\\/?#@\s]+/?\z", RegexOptions.IgnoreCase)
            && Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)
            && uri.IsWellFormedOriginalString()
            && uri.Scheme == "https"
            && uri.Host.Length > 0
            && uri.Port > 0
            && uri.UserInfo.Length == 0)
            return uri.GetLeftPart(UriPartial.Authority);
        throw new InvalidOperationException("Для AltaNo нужен адрес сайта с HTTPS без пути, например https://example.org.");
    }

    public void CancelPending()
    {
        pending = null;
    }

    public async Task<MailPrompt?> BeginAsync(string action, string nickname, string email, string password, CancellationToken token)
    {
        pending = null;
        if (session != null)
            throw new InvalidOperationException("Сначала выйди из аккаунта.");
        // Sign-in sends the email only when one was typed; recovery sends no password.
        object body = action switch
        {
            "register" => new { nickname, email, password },
            "login" when email.Length > 0 => new { nickname, email, password },
            "login" => new { nickname, password },
            "recover" => new { nickname, email },
            _ => throw new InvalidOperationException("Неизвестный запрос к сервису аккаунтов.")
        };
        // The mail-mode probe runs before any credentials are sent, so a service outside test mode
        // never receives them.
        if (!IsTrue((await RequestAsync("mail-mode", token)).Item2, "testMode"))
            throw new InvalidOperationException("Этот лаунчер работает только с тестовой почтой AltaNo.");
        var (status, data) = await RequestAsync(action, token, body, null, password);
        // A 200 sign-in flagged needsEmail returns null with no pending challenge. Every other
        // success must be a 202 that carries a challenge.
        if (status == HttpStatusCode.OK && action == "login" && IsTrue(data, "needsEmail"))
            return null;
        if (status != HttpStatusCode.Accepted)
            throw new InvalidOperationException("Обнови сервер AltaNo до версии с кодами подтверждения.");
        return ReadChallenge(data, nickname, action == "recover");
    }

    /// <summary>
    /// Keeps the stored nickname and recovery flag; ReadChallenge then replaces pending with the
    /// new key from the reply.
    /// </summary>
    public async Task<MailPrompt> ResendAsync(CancellationToken token)
    {
        Challenge current = CurrentChallenge();
        var (status, data) = await RequestAsync("resend", token, new { challenge = current.Key }, null, current.Key);
        if (status != HttpStatusCode.Accepted)
            throw new InvalidOperationException(InvalidReply);
        return ReadChallenge(data, current.Nickname, current.Recovery);
    }

    public async Task<string?> ConfirmAsync(string code, string password, CancellationToken token)
    {
        Challenge current = CurrentChallenge();
        // Rejects anything but exactly six ASCII digits, such as "12345" or "12 3456", before any
        // request is made.
        if (!Regex.IsMatch(code, @"\A[0-9]{6}\z"))
            throw new InvalidOperationException("Введи 6 цифр из письма.");
        object body;
        // Only recovery carries the new password; sign-up and sign-in confirm with the code alone.
        if (current.Recovery)
            body = new { challenge = current.Key, code, password };
        else
            body = new { challenge = current.Key, code };
        var (status, data) = await RequestAsync("verify", token, body, null, code, password, current.Key);
        if (status != HttpStatusCode.OK)
            throw new InvalidOperationException(InvalidReply);
        // Cleared only after the server accepts, so a rejected code throws above and leaves the
        // challenge in place for another try.
        pending = null;
        // Recovery resets the password but does not sign in, hence the null result.
        if (current.Recovery)
        {
            if (!IsTrue(data, "reset"))
                throw new InvalidOperationException(InvalidReply);
            return null;
        }
        string nickname = UserName(data);
        string key = Field(data, "token");
        // The session is stored only for a 64-hex token and a returned nickname that matches the
        // typed one, ignoring case. For example, typed "Alex" and returned "alex" passes.
        if (!KeyValid(key) || !current.Nickname.Equals(nickname, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(InvalidReply);
        session = key;
        IsAdmin = IsTrue(data.GetProperty("user"), "admin");
        return nickname;
    }

    public async Task<string?> VerifyAsync(CancellationToken token)
    {
        string? previous = session;
        if (previous == null)
            return null;
        var (status, data) = await RequestAsync("me", token, null, previous);
        // If session changed during the await, for example through SignOutAsync, the reply belongs
        // to an old session and is dropped as null. RequestAsync has cleared a refused session.
        if (status == HttpStatusCode.Unauthorized || session != previous)
            return null;
        string nickname = UserName(data);
        IsAdmin = IsTrue(data.GetProperty("user"), "admin");
        return nickname;
    }

    public async Task SignOutAsync(CancellationToken token)
    {
        // Local state is cleared before the request, so the launcher counts as signed out even if
        // the logout call fails or is cancelled.
        string? previous = session;
        session = null;
        IsAdmin = false;
        pending = null;
        if (previous != null)
            await RequestAsync("logout", token, null, previous);
    }

    public async Task<Publication> ReadPublicationAsync(CancellationToken token)
    {
        // Adds a 4-second limit on top of the caller's token. The filter below turns only that
        // limit into a message, while the caller's own cancellation propagates unchanged.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(4));
        try
        {
            var (status, data) = await RequestAsync("releases/current", timeout.Token);
            if (status != HttpStatusCode.OK)
                throw new InvalidOperationException(InvalidReply);
            return Publication.Parse(data);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new InvalidOperationException("Сервис обновлений AltaNo не ответил за 4 секунды.");
        }
    }

    public async Task<Publication> PublishAsync(long version, string server, string downloadUrl, string hash, string name, CancellationToken token)
    {
        string? bearer = session;
        if (bearer == null || !IsAdmin)
            throw new InvalidOperationException("Для публикации войди как администратор.");
        // 9007199254740991 is 2^53 − 1, the largest integer a JSON number keeps exactly as a
        // double. The bound also keeps version + 1 within that range.
        if (version < 0 || version >= 9007199254740991L)
            throw new InvalidOperationException("Обнови данные о публикации AltaNo.");
        // Normalised before validation and before the reply comparison, so "
        // Play.Example.org:25565 " is sent and compared as "play.example.org:25565".
        server = server.Trim().ToLowerInvariant();
        if (!Publication.ValidServer(server))
            throw new InvalidOperationException("Укажи адрес сервера с портом или оставь поле пустым.");
        // A null pack is sent as JSON null, and the reply must then carry no pack either.
        PublishedPack? pack = PublishedPack.FromInput(downloadUrl, hash, name);
        var body = new
        {
            version,
            server,
            pack = pack == null ? null : new { driveId = pack.DriveId, sha256 = pack.Sha256, name = pack.Name }
        };
        var (status, data) = await RequestAsync("publish", token, body, bearer);
        if (status == HttpStatusCode.Unauthorized)
            throw new InvalidOperationException("Срок сессии истёк. Войди снова.");
        if (status != HttpStatusCode.OK)
            throw new InvalidOperationException(InvalidReply);
        Publication published = Publication.Parse(data);
        // The reply must echo the request with the version advanced by one, so sending 41 expects
        // 42, and must keep the same server and pack fields.
        if (published.Version != version + 1
            || published.Server != server
            || published.Pack?.DriveId != pack?.DriveId
            || published.Pack?.Sha256 != pack?.Sha256
            || published.Pack?.Name != pack?.Name)
            throw new InvalidOperationException(InvalidReply);
        return published;
    }

    /// <summary>
    /// Checks both session tokens and challenge keys: exactly 64 lowercase hex characters, so
    /// uppercase or a trailing newline fails.
    /// </summary>
    private static bool KeyValid(string value)
    {
        return Regex.IsMatch(value, @"\A[0-9a-f]{64}\z");
    }

    /// <summary>
    /// Returns an empty string for a non-object, a missing field or a non-string field, so the
    /// callers' length and pattern checks reject it without JSON exceptions.
    /// </summary>
    private static string Field(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
            return "";
        return value.GetString()!;
    }

    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 does not.
    /// </summary>
    private static bool IsTrue(JsonElement obj, string name)
    {
        return obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// The nickname must be 3 to 16 ASCII letters, digits or underscores.
    /// </summary>
    private static string UserName(JsonElement data)
    {
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("user", out JsonElement user))
        {
            string nickname = Field(user, "nickname");
            if (Regex.IsMatch(nickname, @"\A[A-Za-z0-9_]{3,16}\z"))
                return nickname;
        }
        throw new InvalidOperationException(InvalidReply);
    }

    private Challenge CurrentChallenge()
    {
        return pending ?? throw new InvalidOperationException("Запроси код заново.");
    }

    /// <summary>
    /// Everything is checked before pending is replaced, so a bad reply leaves the previous
    /// challenge untouched.
    /// </summary>
    private MailPrompt ReadChallenge(JsonElement data, string nickname, bool recovery)
    {
        // Returns -1 for a missing, non-numeric or non-Int32 value such as 1.5 or 3e10, which the
        // range check below then rejects.
        static int Seconds(JsonElement obj, string name)
        {
            if (!obj.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int seconds))
                return -1;
            return seconds;
        }

        string challenge = Field(data, "challenge");
        string hint = Field(data, "emailHint");
        JsonElement testMode = default;
        // The hint goes back to the caller while the key stays in pending, so a hint containing
        // the key is refused.
        if (!KeyValid(challenge)
            || hint.Length < 1 || hint.Length > 254
            || hint.Any(char.IsControl)
            || hint.Contains(challenge)
            || !data.TryGetProperty("testMode", out testMode)
            || testMode.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidOperationException(InvalidReply);
        int expiresIn = Seconds(data, "expiresIn");
        int retryAfter = Seconds(data, "retryAfter");
        if (expiresIn < 1 || expiresIn > 86400 || retryAfter < 0 || retryAfter > 86400)
            throw new InvalidOperationException(InvalidReply);
        pending = new Challenge(challenge, nickname, recovery);
        return new MailPrompt(hint, expiresIn, retryAfter, testMode.GetBoolean());
    }

    private sealed record Challenge(string Key, string Nickname, bool Recovery);
}
