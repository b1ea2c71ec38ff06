// Uses PelmeRen.Core against a web service: dotnet run --project examples/CoreExample -- BASE_URL RELEASE_KEY_PEM
using System.Security.Cryptography;
using PelmeRen.Core.Licensing;
using PelmeRen.Core.Reports;
using PelmeRen.Core.Updates;
using PelmeRen.Core.Utils;

var baseUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
using var releaseKey = ECDsa.Create();
// Only the public key is read here; the default path is the file that the stub service's folder
// provides for callers.
releaseKey.ImportFromPem(File.ReadAllText(args.Length > 1 ? args[1] : "stubs/PelmeRenApi/release-key.pub.pem"));

var settings = AppSettings.Current;
Console.WriteLine($"Settings: update channel {settings.UpdateChannel}, crash reports {settings.CrashReportConsent}");

AppStorage.AppendServerLog("Core example started");
Console.WriteLine($"Log: {AppStorage.GetRecentLogLines(1).LastOrDefault()}");

CrashReporter.Initialize("1.0.0");
// The exception is really thrown, so the recorded report carries a stack trace, as a real crash
// would.
try { throw new InvalidOperationException("Example crash"); }
catch (Exception ex) { CrashReporter.Instance!.Record(ex, "example"); }
settings.CrashReportConsent = CrashReporter.Yes;
settings.Save();
// Built without an HttpClient, the reports client creates and owns one, so leaving this using
// block disposes it.
using (var reports = new ReportsApiClient(baseUrl: baseUrl))
    Console.WriteLine($"Crash reports sent: {await CrashReporter.Instance!.SendPendingAsync(reports)}");

// UpdateService takes release keys as DER SubjectPublicKeyInfo bytes, so the PEM key read above is
// exported to that form.
using (var updates = new UpdateService("1.0.0", http: null, apiUrl: baseUrl, releaseKeys: [releaseKey.ExportSubjectPublicKeyInfo()]))
{
    await updates.CheckAsync(settings.UpdateChannel);
    Console.WriteLine($"Update check: {updates.Status.State} {updates.Status.Release?.Version} {updates.Status.Error}");
    // The download follows the check; each step's result is read from Status rather than taken
    // from the call.
    await updates.DownloadAsync();
    Console.WriteLine($"Download: {updates.Status.State} {updates.ReadyInstallerPath ?? updates.Status.Error}");
}

using (var licence = new LicenseApiClient(baseUrl: baseUrl))
{
    foreach (var plan in await licence.GetCataloguePlansAsync(default))
        Console.WriteLine($"Plan: {plan.Key} {plan.Name} {plan.StoreProductId}");
    var signIn = await licence.StartDeviceSignInAsync("1.0.0", default);
    // A null answer means the service gave no sign-in code.
    Console.WriteLine(signIn is null ? "Device sign-in: refused" : $"Device sign-in: enter {signIn.UserCode} at {signIn.VerificationUrl}");
}

using (var newsletter = new NewsletterApiClient(baseUrl: baseUrl))
    Console.WriteLine($"Newsletter: {await newsletter.GetAsync(default)}");
