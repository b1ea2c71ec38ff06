/*
 * Talks to the licence API over HTTP: it starts and polls a device sign-in, activates by key,
 * refreshes and deactivates a token, fetches a Store ticket, redeems a Store purchase and lists
 * catalogue plans. Every call that returns a LicenseApiResult goes through PostAsync, which maps
 * the HTTP status and a small JSON body to an outcome. The device-code, ticket and catalogue calls
 * instead return null or an empty list on network, timeout or JSON failure rather than throwing.
 * One HttpClient, built here or passed in, serves all calls and is disposed only if this class
 * built it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelmeRen.Core.Licensing;

/// <summary>Start response for the desktop device sign-in flow.</summary>
public sealed record DeviceCodeInfo(
    string DeviceCode,
    string UserCode,
    string VerificationUrl,
    int ExpiresInSeconds,
    int IntervalSeconds);

/// <summary>The Store's proof of purchase pair, handed to the Store to get Pro's sign-in handle.</summary>
public sealed record StoreTicket(string ServiceTicket, string PublisherUserId);

/// <summary>One plan of the catalogue; StoreProductId is null where the plan is not sold in the Store.</summary>
public sealed record CataloguePlan(string Key, string Name, string? StoreProductId);

/// <summary>
/// Signal from a license call: a fresh grant, a device-flow <c>pending</c> the
/// client must keep polling, or a failure <c>ErrorCode</c>.
/// </summary>
public sealed record LicenseApiResult(
    LicenseApiOutcome Outcome,
    string? Token = null,
    string? Email = null,
    string? ErrorCode = null);

/// <summary>HTTP client for the PelmeRen licence API.</summary>
public sealed class LicenseApiClient : ILicenseApi, IDisposable
{
    /// <summary>
    /// Web defaults read and write camelCase names case-insensitively, so "expiresIn" in a reply
    /// fills DeviceCodeDto.ExpiresIn.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the HttpClient; Dispose checks it so a
    /// caller-supplied client is left to its owner.
    /// </summary>
    private readonly bool _ownsClient;

    /// <summary>The licence API base URL.</summary>
    public static string DefaultApiUrl => BuildEnvironment.ApiUrl;

    /// <summary>The product site URL.</summary>
    public static string SiteUrl => BuildEnvironment.SiteUrl;

    public LicenseApiClient(HttpClient? http = null, string? baseUrl = null)
    {
        _ownsClient = http is null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // The trailing slash matters: relative paths such as "v1/plans" resolve under the base
        // URL, whereas without it the base URL's last segment would be replaced. A passed-in
        // client gets its BaseAddress overwritten too.
        _http.BaseAddress = new Uri((baseUrl ?? DefaultApiUrl) + "/");
    }

    /// <summary>
    /// Returns null for a non-success status, an empty or unparseable body, a timeout or a network
    /// error, so callers cannot tell these apart.
    /// </summary>
    public async Task<DeviceCodeInfo?> StartDeviceSignInAsync(string appVersion, CancellationToken ct)
    {
        try
        {
            var body = new { deviceId = DeviceIdentity.Hash, deviceName = DeviceIdentity.DisplayName, appVersion };
            using var response = await _http.PostAsJsonAsync("v1/license/device-code", body, Json, ct);
            if (!response.IsSuccessStatusCode)
                return null;
            var dto = await response.Content.ReadFromJsonAsync<DeviceCodeDto>(Json, ct);
            // The poll interval is raised to at least 2 seconds: a server interval of 0 or 1
            // becomes 2, while 5 stays 5. ExpiresIn passes through unchanged.
            return dto is null
                ? null
                : new DeviceCodeInfo(
                    dto.DeviceCode,
                    dto.UserCode,
                    dto.VerificationUrl,
                    dto.ExpiresIn,
                    Math.Max(2, dto.Interval));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // TaskCanceledException covers both the 15-second timeout of an owned client and
            // cancellation through ct, so cancelling also yields null.
            return null;
        }
    }

    /// <summary>
    /// Goes through PostAsync, so a "pending" reply becomes LicenseApiOutcome.Pending and the
    /// caller polls again after the interval.
    /// </summary>
    public Task<LicenseApiResult> PollDeviceSignInAsync(
        string deviceCode, string appVersion, bool store, CancellationToken ct)
    {
        var body = new Dictionary<string, object?>
        {
            ["deviceCode"] = deviceCode,
            ["deviceId"] = DeviceIdentity.Hash,
            ["deviceName"] = DeviceIdentity.DisplayName,
            ["appVersion"] = appVersion,
        };
        // The store flag is only added when true; otherwise the key is absent from the body.
        if (store) body["store"] = true;
        return PostAsync("v1/license/device-token", body, ct);
    }

    public Task<LicenseApiResult> ActivateWithKeyAsync(string key, string appVersion, CancellationToken ct)
        => PostAsync(
            "v1/license/activate",
            new { key, deviceId = DeviceIdentity.Hash, deviceName = DeviceIdentity.DisplayName, appVersion },
            ct);

    public Task<LicenseApiResult> RefreshAsync(
        string token, string appVersion, string? collectionsId, CancellationToken ct)
    {
        var body = new Dictionary<string, object?>
        {
            ["token"] = token,
            ["appVersion"] = appVersion,
        };
        // An empty or null collectionsId is left out of the body rather than sent.
        if (!string.IsNullOrEmpty(collectionsId)) body["collectionsId"] = collectionsId;
        return PostAsync("v1/license/refresh", body, ct);
    }

    public Task<LicenseApiResult> DeactivateAsync(string token, CancellationToken ct)
        => PostAsync("v1/license/deactivate", new { token }, ct);

    public async Task<StoreTicket?> GetStoreTicketAsync(string? deviceCode, string? token, CancellationToken ct)
    {
        try
        {
            // Bearer token while the device is registered; the proof-of-identity
            // pair while it's still only a live device code (`pending`).
            var body = new Dictionary<string, object?>();
            if (!string.IsNullOrEmpty(token))
            {
                body["token"] = token;
            }
            else if (!string.IsNullOrEmpty(deviceCode))
            {
                body["deviceCode"] = deviceCode;
                body["deviceId"] = DeviceIdentity.Hash;
            }
            else
            {
                // With neither a token nor a device code there is nothing to identify the caller,
                // so no request is made.
                return null;
            }

            using var response = await _http.PostAsJsonAsync("v1/license/store-ticket", body, Json, ct);
            if (!response.IsSuccessStatusCode)
                return null;
            var dto = await response.Content.ReadFromJsonAsync<StoreTicketDto>(Json, ct);
            // Both fields must be non-empty; a reply carrying only one of them yields null.
            return string.IsNullOrEmpty(dto?.ServiceTicket) || string.IsNullOrEmpty(dto.PublisherUserId)
                ? null
                : new StoreTicket(dto.ServiceTicket, dto.PublisherUserId);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike RefreshAsync, collectionsId is always serialized here, written as JSON null when
    /// absent.
    /// </summary>
    public Task<LicenseApiResult> RedeemStorePurchaseAsync(
        string deviceCode, string? collectionsId, string appVersion, CancellationToken ct)
        => PostAsync(
            "v1/license/store-redeem",
            new
            {
                deviceCode,
                collectionsId,
                deviceId = DeviceIdentity.Hash,
                deviceName = DeviceIdentity.DisplayName,
                appVersion,
            },
            ct);

    public async Task<IReadOnlyList<CataloguePlan>> GetCataloguePlansAsync(CancellationToken ct)
    {
        try
        {
            var dto = await _http.GetFromJsonAsync<CatalogueDto>("v1/plans", Json, ct);
            // A null body or missing plans list gives an empty list, and a blank StoreProductId
            // becomes null. A non-success status makes GetFromJsonAsync throw
            // HttpRequestException, which the catch turns into an empty list.
            return dto?.Plans?
                .Select(p => new CataloguePlan(
                    p.Key, p.Name, string.IsNullOrWhiteSpace(p.StoreProductId) ? null : p.StoreProductId))
                .ToList() ?? [];
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return [];
        }
    }

    private async Task<LicenseApiResult> PostAsync(string path, object body, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(path, body, Json, ct);
            // The body is read even on failure, so the error code can come from it.
            var text = await response.Content.ReadAsStringAsync(ct);
            var dto = TryParse(text);

            // 200 may be a fresh grant, a device-flow "pending" (keep polling),
            // or a store "linked" (the ticket bind found the account — adopt it
            // with no token in hand).
            if (response.IsSuccessStatusCode)
            {
                if (string.Equals(dto?.Status, "pending", StringComparison.OrdinalIgnoreCase))
                    return new LicenseApiResult(LicenseApiOutcome.Pending);
                if (string.Equals(dto?.Status, "linked", StringComparison.OrdinalIgnoreCase))
                    return new LicenseApiResult(LicenseApiOutcome.Linked);
                // A success with no status and no token is still Ok, just without token or email.
                return string.IsNullOrEmpty(dto?.Token)
                    ? new LicenseApiResult(LicenseApiOutcome.Ok)
                    : new LicenseApiResult(LicenseApiOutcome.Ok, dto.Token, dto.Email);
            }

            // Server faults and 429 keep only the numeric status as ErrorCode and ignore the body.
            var code = (int)response.StatusCode;
            // Server faults and 429 are reported as Unreachable rather than Refused, so a caller
            // can treat them as transient.
            if (code >= 500 || response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                return new LicenseApiResult(LicenseApiOutcome.Unreachable, ErrorCode: code.ToString());
            // ErrorCode prefers the body's error, then its status, then the HTTP code: a 403 with
            // {"error":"limit"} gives "limit", one with {"status":"limit"} gives "limit", one with
            // no parseable body gives "403".
            return new LicenseApiResult(
                LicenseApiOutcome.Refused,
                ErrorCode: dto?.Error ?? dto?.Status ?? code.ToString());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // JsonException needs no catch here because TryParse swallows it. The exception type
            // name becomes ErrorCode, so a timeout reports "TaskCanceledException".
            return new LicenseApiResult(LicenseApiOutcome.Unreachable, ErrorCode: ex.GetType().Name);
        }
    }

    private static ResponseDto? TryParse(string? text)
    {
        try
        {
            // An empty or whitespace-only body returns null without a parse attempt, as does
            // malformed JSON below.
            return string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<ResponseDto>(text, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Strings default to "", so a field missing from the start reply reaches DeviceCodeInfo as an
    /// empty string, not null.
    /// </summary>
    private sealed class DeviceCodeDto
    {
        public string DeviceCode { get; set; } = "";
        public string UserCode { get; set; } = "";
        public string VerificationUrl { get; set; } = "";
        public int ExpiresIn { get; set; }
        public int Interval { get; set; }
    }

    private sealed class StoreTicketDto
    {
        public string? ServiceTicket { get; set; }
        public string? PublisherUserId { get; set; }
    }

    private sealed class CatalogueDto
    {
        public List<CataloguePlanDto>? Plans { get; set; }
    }

    private sealed class CataloguePlanDto
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string? StoreProductId { get; set; }
    }

    /// <summary>
    /// Single shape for every PostAsync reply; any field may be absent, so all are nullable.
    /// </summary>
    private sealed class ResponseDto
    {
        public string? Status { get; set; }
        public string? Token { get; set; }
        public string? Email { get; set; }
        public string? Error { get; set; }
    }

    public void Dispose()
    {
        // Only a client created by the constructor is disposed; calls after Dispose on an owned
        // client will fail.
        if (_ownsClient)
            _http.Dispose();
    }
}
