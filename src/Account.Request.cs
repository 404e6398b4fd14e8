/*
 * The one request path of Account: GET {site}/api/{path}, or POST with the body as camelCase JSON,
 * with an optional bearer session. The reply must be one JSON object. 200, 202 and 401 come back
 * to the caller, and a 401 for the session still held clears it; 410 means the challenge is gone;
 * any other status shows the site's own text, unless there is none or it holds one of the
 * request's secrets.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Lorlelio;

internal sealed partial class Account
{
    private async Task<(HttpStatusCode, JsonElement)> RequestAsync(string path, CancellationToken token, object? body = null, string? bearer = null, params string[] secrets)
    {
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, SiteUrl + "/api/" + path);
        if (body != null)
            request.Content = JsonContent.Create(body, options: Settings.Json);
        if (bearer != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using HttpResponseMessage response = await http.SendAsync(request, token);
        JsonElement data;
        try
        {
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
            data = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new InvalidOperationException(InvalidReply);
        }
        if (data.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException(InvalidReply);
        HttpStatusCode status = response.StatusCode;
        // A session the site refuses is cleared, unless another one replaced it meanwhile.
        if (status == HttpStatusCode.Unauthorized && bearer != null && bearer == session)
        {
            session = null;
            IsAdmin = false;
        }
        if (status is HttpStatusCode.OK or HttpStatusCode.Accepted or HttpStatusCode.Unauthorized)
            return (status, data);
        // The site's own text is shown only when it carries none of what this request sent.
        string text = Field(data, "error");
        if (text.Length == 0 || secrets.Any(secret => !string.IsNullOrEmpty(secret) && text.Contains(secret)))
            text = InvalidReply;
        if (status == HttpStatusCode.Gone)
            throw new InvalidChallengeException(text);
        throw new InvalidOperationException(text);
    }
}
