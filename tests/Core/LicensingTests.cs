/*
 * Exercises the licence and newsletter clients against a FakeHandler that answers in process and
 * records every request, with its body, in Seen. Each test asserts both what a client returns and
 * the paths, headers and JSON bodies that reached the handler, and the Theory rows pin how
 * statuses and reply bodies map to outcomes. The newsletter test writes the process-wide
 * LicenseManager token and clears it in a finally block, so later tests start without one.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using PelmeRen.Core.Licensing;
using PelmeRen.Core.Reports;
using PelmeRen.Core.Utils;
using static PelmeRen.Tests.TestSupport;

namespace PelmeRen.Tests.Core;

public class LicensingTests
{
    /// <summary>
    /// The base ends in /api, so every path the handler sees starts with /api/v1/.
    /// </summary>
    private static (LicenseApiClient Client, FakeHandler Server) Client(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        var server = new FakeHandler(answer);
        return (new LicenseApiClient(new HttpClient(server), "http://localhost/api"), server);
    }

    private static (LicenseApiClient Client, FakeHandler Server) Client(HttpStatusCode status, string json = "") =>
        Client(_ => Reply(status, json));

    [Fact]
    public async Task SignInActivationRefreshDeactivationAndStoreCallsReachTheService()
    {
        // Answers by path; every call other than device-code and store-ticket gets the same token
        // reply, so poll, activate, refresh and redeem all yield tok.
        var (client, server) = Client(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/v1/license/device-code" => Reply(HttpStatusCode.OK,
                """{"deviceCode":"dc","userCode":"ABCD","verificationUrl":"https://site/link","expiresIn":600,"interval":1}"""),
            "/api/v1/license/store-ticket" => Reply(HttpStatusCode.OK, """{"serviceTicket":"st","publisherUserId":"pu"}"""),
            _ => Reply(HttpStatusCode.OK, """{"token":"tok","email":"a@b.example"}"""),
        });
        using (client)
        {
            // The reply says interval 1, yet 2 is expected, so the client does not pass the
            // service's polling interval through unchanged.
            Assert.Equal(new DeviceCodeInfo("dc", "ABCD", "https://site/link", 600, 2), await client.StartDeviceSignInAsync("1.0", default));
            Assert.Equal(new LicenseApiResult(LicenseApiOutcome.Ok, "tok", "a@b.example"),
                await client.PollDeviceSignInAsync("dc", "1.0", false, default));
            Assert.Equal("tok", (await client.ActivateWithKeyAsync("KEY", "1.0", default)).Token);
            Assert.Equal("tok", (await client.RefreshAsync("tok", "1.0", "", default)).Token);
            Assert.Equal(LicenseApiOutcome.Ok, (await client.DeactivateAsync("tok", default)).Outcome);
            Assert.Equal(new StoreTicket("st", "pu"), await client.GetStoreTicketAsync("dc", "tok", default));
            Assert.Equal("tok", (await client.RedeemStorePurchaseAsync("dc", "coll", "1.0", default)).Token);
        }

        // The last path segments, in call order, show each method reaching its own endpoint.
        Assert.Equal(new[] { "device-code", "device-token", "activate", "refresh", "deactivate", "store-ticket", "store-redeem" },
            server.Seen.Select(s => s.Request.RequestUri!.Segments[^1]));
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(AppSettings.Current.DeviceId))).ToLowerInvariant();
        // Indexes 0, 1, 2 and 6 are device-code, device-token, activate and store-redeem; each of
        // those bodies carries the lowercase hex SHA-256 of the stored DeviceId.
        Assert.All(new[] { 0, 1, 2, 6 }, i => Assert.Contains($"\"deviceId\":\"{hash}\"", server.Seen[i].Body));
        // With store false, the poll body has no store field at all, rather than store set to
        // false.
        Assert.DoesNotContain("\"store\"", server.Seen[1].Body);
        // Refresh sends only the token and the version; the empty third argument adds no field.
        Assert.Equal("""{"token":"tok","appVersion":"1.0"}""", server.Seen[3].Body);
        // Given both a device code and a token, the store-ticket body holds only the token.
        Assert.Equal("""{"token":"tok"}""", server.Seen[5].Body);
    }

    [Fact]
    public async Task AFailedStartGivesNoCode()
    {
        var (client, _) = Client(HttpStatusCode.InternalServerError);
        Assert.Null(await client.StartDeviceSignInAsync("1.0", default));
    }

    /// <summary>
    /// On a non-2xx reply the code is taken from the error field first, then from the status field,
    /// and is the status number when the body is empty or not JSON; 429 and 5xx count as
    /// Unreachable, other failures as Refused.
    /// </summary>
    [Theory]
    [InlineData(200, """{"status":"pending"}""", LicenseApiOutcome.Pending, null)]
    [InlineData(200, """{"status":"linked"}""", LicenseApiOutcome.Linked, null)]
    [InlineData(403, """{"error":"device_limit","status":"x"}""", LicenseApiOutcome.Refused, "device_limit")]
    [InlineData(400, """{"status":"expired_token"}""", LicenseApiOutcome.Refused, "expired_token")]
    [InlineData(403, "not json", LicenseApiOutcome.Refused, "403")]
    [InlineData(503, "", LicenseApiOutcome.Unreachable, "503")]
    [InlineData(429, "", LicenseApiOutcome.Unreachable, "429")]
    public async Task PollingMapsEachReply(int status, string json, LicenseApiOutcome outcome, string? error)
    {
        var (client, server) = Client((HttpStatusCode)status, json);
        Assert.Equal(new LicenseApiResult(outcome, ErrorCode: error), await client.PollDeviceSignInAsync("dc", "1.0", true, default));
        Assert.Contains("\"store\":true", server.LastBody);
    }

    [Fact]
    public async Task StoreTicketNeedsATokenOrCodeAndAWholeReply()
    {
        // The reply lacks publisherUserId, so even a call that goes out gives null.
        var (client, server) = Client(HttpStatusCode.OK, """{"serviceTicket":"st"}""");
        // No device code and an empty token leave nothing to ask with, so no request is made.
        Assert.Null(await client.GetStoreTicketAsync(null, "", default));
        Assert.Empty(server.Seen);
        Assert.Null(await client.GetStoreTicketAsync("dc", null, default));
        Assert.Contains("\"deviceCode\":\"dc\"", server.LastBody);
    }

    [Fact]
    public async Task CatalogueListsThePlansAndIsEmptyWhenItCannotBeRead()
    {
        var (client, _) = Client(HttpStatusCode.OK,
            """{"plans":[{"key":"pro","name":"Pro","storeProductId":"9ABC"},{"key":"free","name":"Free","storeProductId":" "}]}""");
        // A whitespace storeProductId comes back as null, and a catalogue that cannot be read
        // gives an empty list rather than null.
        Assert.Equal(new[] { new CataloguePlan("pro", "Pro", "9ABC"), new CataloguePlan("free", "Free", null) },
            await client.GetCataloguePlansAsync(default));
        var (failing, _) = Client(HttpStatusCode.BadGateway);
        Assert.Empty(await failing.GetCataloguePlansAsync(default));
    }

    [Fact]
    public async Task NewsletterIsReadAndSetWithTheLicenceToken()
    {
        var server = new FakeHandler(HttpStatusCode.OK, """{"subscribed":true}""");
        using var client = new NewsletterApiClient(new HttpClient(server), "http://localhost/api");
        // The token lives on the shared singleton, so it is reset in finally even when an assert
        // fails.
        LicenseManager.Instance.CurrentToken = "tok";
        try
        {
            Assert.Equal((NewsletterOutcome.Ok, true), await client.GetAsync(default));
            Assert.Equal(NewsletterOutcome.Ok, await client.SetAsync(false, "settings", default));
        }
        finally { LicenseManager.Instance.CurrentToken = null; }
        Assert.All(server.Seen, s => Assert.Equal("tok", s.Request.Headers.GetValues("x-pelmeren-license").Single()));
        Assert.Equal(HttpMethod.Put, server.Seen[1].Request.Method);
        Assert.Equal("""{"subscribed":false,"source":"settings"}""", server.Seen[1].Body);

        // The same client sends no header once the token is cleared, so it reads the token on each
        // request, not at construction.
        await client.GetAsync(default);
        Assert.False(server.Seen[^1].Request.Headers.Contains("x-pelmeren-license"));
    }

    [Theory]
    [InlineData(401, NewsletterOutcome.SignInRequired)]
    [InlineData(422, NewsletterOutcome.Rejected)]
    [InlineData(429, NewsletterOutcome.Unreachable)]
    [InlineData(500, NewsletterOutcome.Unreachable)]
    public async Task NewsletterMapsFailures(int status, NewsletterOutcome expected)
    {
        // On every failure the subscription flag comes back false.
        using var client = new NewsletterApiClient(new HttpClient(new FakeHandler((HttpStatusCode)status)), "http://localhost");
        Assert.Equal((expected, false), await client.GetAsync(default));
    }
}
