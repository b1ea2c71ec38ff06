using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using PelmeRen.Core.Licensing;

namespace PelmeRen.Core.Reports;

/// <summary>Crash reports, feedback and the crash-reporting switch, sent to the app's web service.
/// The licence token goes along when there is one; the token source is injectable and defaults to
/// the current license token.</summary>
public sealed class ReportsApiClient : IReportsApi, IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly bool _ownsClient;
    private readonly Func<string?> _token;

    public ReportsApiClient(HttpClient? http = null, string? baseUrl = null, Func<string?>? token = null)
    {
        // Only a client created here is disposed by Dispose; a supplied HttpClient stays with the
        // caller.
        _ownsClient = http is null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // The trailing slash makes relative paths such as "report/crash" append to the base path
        // instead of replacing its last segment.
        _http.BaseAddress = new Uri((baseUrl ?? LicenseApiClient.DefaultApiUrl) + "/");
        _token = token ?? (() => LicenseManager.Instance.CurrentToken);
    }

    private HttpRequestMessage Request(HttpMethod method, string path, HttpContent? content = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = content };
        var token = _token();
        if (token is not null) request.Headers.TryAddWithoutValidation("x-pelmeren-license", token);
        return request;
    }

    /// <summary>
    /// 404 and 410 mean the endpoint is switched off; 429 and server faults are transient, so
    /// they count as Unreachable and the report is kept for the next start.
    /// </summary>
    private static ReportOutcome Outcome(HttpStatusCode status) => (int)status switch
    {
        >= 200 and < 300 => ReportOutcome.Sent,
        401 or 428 => ReportOutcome.SignInRequired,
        404 or 410 => ReportOutcome.Declined,
        429 or >= 500 => ReportOutcome.Unreachable,
        _ => ReportOutcome.Rejected,
    };

    public async Task<ReportOutcome> SendCrashAsync(string json, CancellationToken ct)
    {
        try
        {
            using var response = await _http.SendAsync(Request(HttpMethod.Post, "report/crash",
                new StringContent(json, Encoding.UTF8, "application/json")), ct);
            return Outcome(response.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { return ReportOutcome.Unreachable; }
    }

    public async Task<(ReportOutcome Outcome, string? Id)> SendFeedbackAsync(FeedbackPayload payload, CancellationToken ct)
    {
        try
        {
            using var response = await _http.SendAsync(Request(HttpMethod.Post, "report/feedback",
                JsonContent.Create(payload, options: Json)), ct);
            var outcome = Outcome(response.StatusCode);
            if (outcome != ReportOutcome.Sent) return (outcome, null);
            // The feedback is in even when its id cannot be read, so it is not sent again.
            var id = await PropertyAsync(response, "id", ct);
            return (outcome, id?.ValueKind == JsonValueKind.String ? id.Value.GetString() : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { return (ReportOutcome.Unreachable, null); }
    }

    public async Task<bool?> GetCrashEnabledAsync(CancellationToken ct)
    {
        try
        {
            using var response = await _http.SendAsync(Request(HttpMethod.Get, "report/config"), ct);
            if (!response.IsSuccessStatusCode) return null;
            return (await PropertyAsync(response, "crashEnabled", ct))?.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null,
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { return null; }
    }

    /// <summary>One property of a JSON reply; null when the reply is not a JSON object or lacks it.</summary>
    private static async Task<JsonElement?> PropertyAsync(HttpResponseMessage response, string name, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(name, out var value)
                ? value.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    public void Dispose() { if (_ownsClient) _http.Dispose(); }
}
