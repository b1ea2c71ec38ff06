/*
 * Tests crash reporting and the reports client: CrashReporter keeps reports as files in a folder
 * from NewFolder, and ReportsApiClient posts them to a FakeHandler. The fields are switches that
 * the fake and the reporter read on every call, so a test flips them between steps to change what
 * the next call sees. NewRun makes a reporter on the same folder, as a new start of the app would,
 * so files left by earlier runs are pending for it.
 */
using System.Net;
using PelmeRen.Core.Reports;
using static PelmeRen.Tests.TestSupport;

namespace PelmeRen.Tests.Core;

public class ReportsTests
{
    private readonly string _folder = NewFolder();
    private string _consent = CrashReporter.Yes;
    /// <summary>
    /// The clock delegate adds a second on each read and returns the new time, so successive
    /// reports get distinct, increasing times.
    /// </summary>
    private DateTime _clock = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private bool _crashEnabled = true;
    private bool _online = true;
    private readonly FakeHandler _server;
    private readonly ReportsApiClient _api;

    public ReportsTests()
    {
        // When offline, the handler throws HttpRequestException, which the client turns into
        // Unreachable. Paths other than /config, crash posts included, get the feedback reply
        // fb-7, and a crash send uses only its status.
        _server = new FakeHandler(request =>
        {
            if (!_online) throw new HttpRequestException("offline");
            return request.RequestUri!.AbsolutePath.EndsWith("/config")
                ? Reply(HttpStatusCode.OK, $"{{\"crashEnabled\":{(_crashEnabled ? "true" : "false")}}}")
                : Reply(HttpStatusCode.OK, "{\"id\":\"fb-7\"}");
        });
        // The token source gives no token, so these requests carry no licence header.
        _api = new ReportsApiClient(new HttpClient(_server), "http://localhost/api", () => null);
    }

    /// <summary>A reporter of a new run: it remembers no crash seen before.</summary>
    private CrashReporter NewRun() =>
        new(_folder, "1.2.3", () => _consent, () => "install-42", () => _clock = _clock.AddSeconds(1));

    /// <summary>
    /// The exception is really thrown, so it carries a stack trace, which an exception that is only
    /// constructed lacks.
    /// </summary>
    private static Exception Thrown(string message)
    {
        try { throw new InvalidOperationException(message); }
        catch (Exception ex) { return ex; }
    }

    private int CrashesSent => _server.Seen.Count(s => s.Request.RequestUri!.AbsolutePath == "/api/report/crash");

    [Fact]
    public async Task RecordedCrashIsSentWithTheInstallIdAndItsFileRemoved()
    {
        var reporter = NewRun();
        reporter.Record(Thrown("boom"), "ui");
        Assert.Equal(1, reporter.PendingCount);
        // The install id is absent from the stored file yet present in the sent body, so it is
        // added only at send time.
        Assert.DoesNotContain("install-42", File.ReadAllText(Directory.GetFiles(_folder).Single()));

        Assert.Equal(1, await reporter.SendPendingAsync(_api));
        Assert.Equal(0, reporter.PendingCount);
        var body = _server.Seen.Last().Body;
        Assert.Contains("\"installId\":\"install-42\"", body);
        Assert.Contains("\"message\":\"boom\"", body);
    }

    [Fact]
    public async Task FeedbackIsSentAndItsIdReturned()
    {
        using var api = new ReportsApiClient(new HttpClient(_server), "http://localhost/api", () => "licence-token");
        var (outcome, id) = await api.SendFeedbackAsync(new FeedbackPayload("Works well", "1.2.3"), default);
        Assert.Equal((ReportOutcome.Sent, "fb-7"), (outcome, id));
        var (request, body) = _server.Seen.Single();
        Assert.Equal("http://localhost/api/report/feedback", request.RequestUri!.ToString());
        Assert.Equal("licence-token", request.Headers.GetValues("x-pelmeren-license").Single());
        Assert.Equal("{\"message\":\"Works well\",\"appVersion\":\"1.2.3\"}", body);
    }

    [Fact]
    public async Task ConsentDecidesWhatIsRecordedAndSent()
    {
        _consent = CrashReporter.Unset;
        var reporter = NewRun();
        reporter.Record(Thrown("kept"), "ui");
        Assert.Equal(0, await reporter.SendPendingAsync(_api));
        // Unset consent keeps the report but sends nothing.
        Assert.Equal(1, reporter.PendingCount);

        _consent = CrashReporter.No;
        // With consent No, a new record adds no file, and the next send deletes the pending one
        // without any request.
        NewRun().Record(Thrown("dropped"), "ui");
        Assert.Equal(1, reporter.PendingCount);
        Assert.Equal(0, await reporter.SendPendingAsync(_api));
        Assert.Equal(0, reporter.PendingCount);
        Assert.Empty(_server.Seen);
    }

    [Fact]
    public async Task OfflineKeepsReportsFiveGoInOneRunAndTheServerSwitchDropsThem()
    {
        for (var i = 0; i < 7; i++) NewRun().Record(Thrown("crash"), "ui");
        var reporter = NewRun();

        _online = false;
        Assert.Equal(0, await reporter.SendPendingAsync(_api));
        Assert.Equal(7, reporter.PendingCount);

        _online = true;
        _server.Seen.Clear();
        // Seven pending, five sent in one run, none left: the two beyond five are dropped, not
        // kept for later.
        Assert.Equal(5, await reporter.SendPendingAsync(_api));
        Assert.Equal(5, CrashesSent);
        Assert.Equal(0, reporter.PendingCount);

        reporter.Record(Thrown("crash"), "ui");
        _crashEnabled = false;
        // With the server switch off, the new report is dropped unsent and no further crash post
        // goes out.
        Assert.Equal(0, await reporter.SendPendingAsync(_api));
        Assert.Equal(0, reporter.PendingCount);
        Assert.Equal(5, CrashesSent);
    }

    [Fact]
    public void RepeatsAreRecordedOnceAndTheTenNewestStay()
    {
        var reporter = NewRun();
        reporter.Record(Thrown("same"), "ui");
        var oldest = Directory.GetFiles(_folder).Single();
        reporter.Record(Thrown("same"), "ui");
        Assert.Equal(1, reporter.PendingCount);

        // One file kept from the repeats plus ten new runs makes eleven; the cap of ten deletes
        // the oldest file.
        for (var i = 0; i < 10; i++) NewRun().Record(Thrown("again"), "ui");
        Assert.Equal(10, reporter.PendingCount);
        Assert.False(File.Exists(oldest));
    }

    [Fact]
    public void ScrubberReplacesNamesAndAddressesThenCuts()
    {
        var text = $"C:\\Users\\{Environment.UserName.ToUpperInvariant()}\\x on {Environment.MachineName.ToLowerInvariant()} by jane.doe+x@mail.example.com";
        Assert.Equal("C:\\Users\\<user>\\x on <machine> by <email>", ReportScrubber.Scrub(text, 100));
        // The cut comes after scrubbing, so 11 characters end inside the user placeholder.
        Assert.Equal("C:\\Users\\<u", ReportScrubber.Scrub(text, 11));
    }

    /// <summary>
    /// One row per branch: 202 shows that any 2xx counts as Sent, and 413 falls through to
    /// Rejected.
    /// </summary>
    [Theory]
    [InlineData(202, ReportOutcome.Sent)]
    [InlineData(428, ReportOutcome.SignInRequired)]
    [InlineData(410, ReportOutcome.Declined)]
    [InlineData(429, ReportOutcome.Unreachable)]
    [InlineData(503, ReportOutcome.Unreachable)]
    [InlineData(413, ReportOutcome.Rejected)]
    public async Task ClientMapsStatusesToOutcomes(int status, ReportOutcome expected)
    {
        using var api = new ReportsApiClient(new HttpClient(new FakeHandler((HttpStatusCode)status)), "http://localhost");
        Assert.Equal(expected, await api.SendCrashAsync("{}", default));
    }
}
