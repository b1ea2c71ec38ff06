/*
 * Sends license-authenticated GET and PUT requests to one newsletter endpoint and turns each
 * response into an outcome. Request builds every message and adds the license header only when the
 * token source returns a value. Failure maps non-success status codes, and network, cancellation
 * and JSON errors all become Unreachable.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PelmeRen.Core.Licensing;

namespace PelmeRen.Core.Reports;

/// <summary>License-authenticated newsletter control. The token source is injectable and
/// defaults to the current license token.</summary>
public sealed class NewsletterApiClient : INewsletterApi, IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly bool _ownsClient;
    private readonly Func<string?> _token;

    public NewsletterApiClient(HttpClient? http = null, string? baseUrl = null, Func<string?>? token = null)
    {
        _ownsClient = http is null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // The appended slash makes the relative path "v1/me/newsletter" resolve beneath the base
        // URL's path instead of replacing its last segment; this is set on an injected client too.
        _http.BaseAddress = new Uri((baseUrl ?? LicenseApiClient.DefaultApiUrl) + "/");
        _token = token ?? (() => LicenseManager.Instance.CurrentToken);
    }

    private HttpRequestMessage Request(HttpMethod method, object? body = null)
    {
        var request = new HttpRequestMessage(method, "v1/me/newsletter");
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        // The token is read per request, so a newer license token is used without recreating the
        // client.
        var token = _token();
        if (token is not null) request.Headers.TryAddWithoutValidation("x-pelmeren-license", token);
        return request;
    }

    /// <summary>
    /// For example, 401 gives SignInRequired, 404 gives Rejected, while 429, any 5xx and a
    /// non-success 3xx all fall through to Unreachable.
    /// </summary>
    private static NewsletterOutcome Failure(System.Net.HttpStatusCode status) => status switch
    {
        System.Net.HttpStatusCode.Unauthorized => NewsletterOutcome.SignInRequired,
        >= System.Net.HttpStatusCode.BadRequest and < System.Net.HttpStatusCode.InternalServerError
            and not System.Net.HttpStatusCode.TooManyRequests => NewsletterOutcome.Rejected,
        _ => NewsletterOutcome.Unreachable,
    };

    public async Task<(NewsletterOutcome Outcome, bool Subscribed)> GetAsync(CancellationToken ct)
    {
        try
        {
            using var response = await _http.SendAsync(Request(HttpMethod.Get), ct);
            if (!response.IsSuccessStatusCode) return (Failure(response.StatusCode), false);
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // Subscribed is true only for a JSON true value; a missing property or any other value
            // reads as false.
            return (NewsletterOutcome.Ok,
                doc.RootElement.TryGetProperty("subscribed", out var s) && s.ValueKind == JsonValueKind.True);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        { return (NewsletterOutcome.Unreachable, false); }
    }

    public async Task<NewsletterOutcome> SetAsync(bool subscribed, string source, CancellationToken ct)
    {
        try
        {
            using var response = await _http.SendAsync(
                Request(HttpMethod.Put, new { subscribed, source }), ct);
            return response.IsSuccessStatusCode ? NewsletterOutcome.Ok : Failure(response.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        { return NewsletterOutcome.Unreachable; }
    }

    /// <summary>
    /// An HttpClient passed in by the caller stays the caller's to dispose.
    /// </summary>
    public void Dispose() { if (_ownsClient) _http.Dispose(); }
}
