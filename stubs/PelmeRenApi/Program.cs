// Stand-in for the PelmeRen web service, which cannot be had here. It does the real work of each
// endpoint that the Core clients call, from the files in this folder:
//  - every licence call is refused (no licence server is rebuilt, so no licence is valid here);
//  - plans.json is the plan catalogue;
//  - crash reports and feedback are kept as files under received/; the CrashReportsEnabled
//    setting (appsettings.json, or --CrashReportsEnabled false) is the server's crash switch;
//  - releases/<channel>/PelmeRen-Setup-<version>.exe are the installers on offer, signed with
//    release-key.pem; a caller passes release-key.pub.pem as its release key.
// Start: dotnet run --project stubs/PelmeRenApi -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelmeRen.Core.Updates;

var app = WebApplication.CreateBuilder(args).Build();
var root = app.Environment.ContentRootPath;
var received = Directory.CreateDirectory(Path.Combine(root, "received")).FullName;
var crashEnabled = app.Configuration.GetValue("CrashReportsEnabled", true);
var maxReportBytes = app.Configuration.GetValue("MaxReportBytes", 65536);
using var releaseKey = ECDsa.Create();
releaseKey.ImportFromPem(File.ReadAllText(Path.Combine(root, "release-key.pem")));

app.MapPost("v1/license/{call}", (string call) => Results.Json(new { error = "licence_refused" }, statusCode: 403));
app.MapGet("v1/plans", () => Results.Text(File.ReadAllText(Path.Combine(root, "plans.json")), "application/json"));
app.MapMethods("v1/me/newsletter", new[] { "GET", "PUT" },
    () => Results.Json(new { error = "sign_in_required" }, statusCode: 401));

app.MapGet("report/config", () => new { crashEnabled });
app.MapPost("report/crash", (HttpRequest request) =>
    crashEnabled ? Keep(request, "crash", _ => Results.Ok()) : Task.FromResult(Results.NotFound()));
app.MapPost("report/feedback", (HttpRequest request) => Keep(request, "feedback", id => Results.Ok(new { id })));

app.MapGet("v1/releases/latest", (string channel, HttpRequest request) =>
{
    var folder = Path.Combine(root, "releases", Path.GetFileName(channel));
    var newest = (Directory.Exists(folder) ? Directory.GetFiles(folder, "PelmeRen-Setup-*.exe") : [])
        .Select(file => (File: file, Version: Path.GetFileNameWithoutExtension(file)["PelmeRen-Setup-".Length..]))
        .OrderByDescending(release => release.Version, Comparer<string>.Create(UpdateService.CompareVersions))
        .FirstOrDefault();
    if (newest.File is null) return Results.NotFound();

    var sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(newest.File))).ToLowerInvariant();
    var signature = Convert.ToBase64String(releaseKey.SignData(
        Encoding.UTF8.GetBytes(ReleaseSigning.SignedText(newest.Version, channel, sha256)),
        HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    return Results.Ok(new
    {
        version = newest.Version,
        channel,
        url = $"{request.Scheme}://{request.Host}/releases/{channel}/{Path.GetFileName(newest.File)}",
        sha256,
        signature,
        publishedAt = File.GetLastWriteTimeUtc(newest.File).ToString("o"),
    });
});
app.MapGet("releases/{channel}/{file}", (string channel, string file) =>
{
    var path = Path.Combine(root, "releases", Path.GetFileName(channel), Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.Run();

/// <summary>Keeps a report body as a file: 413 past the size limit, 400 when it is not JSON.</summary>
async Task<IResult> Keep(HttpRequest request, string kind, Func<string, IResult> answer)
{
    if (request.ContentLength > maxReportBytes) return Results.StatusCode(413);
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    if (Encoding.UTF8.GetByteCount(body) > maxReportBytes) return Results.StatusCode(413);
    try { using var _ = JsonDocument.Parse(body); }
    catch (JsonException) { return Results.BadRequest(new { error = "not_json" }); }

    var id = Guid.NewGuid().ToString("N");
    await File.WriteAllTextAsync(Path.Combine(received, $"{kind}-{DateTime.UtcNow:yyyyMMddHHmmss}-{id}.json"), body);
    return answer(id);
}
