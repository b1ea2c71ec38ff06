/*
 * Exercises the update service end to end against a fake HTTP handler: release checks per channel,
 * signature and field validation, download with hash and size checks, cancellation, and launching
 * the installer. Each test builds release JSON signed with a throwaway P-256 key, serves it for
 * the requested channel, and serves the installer bytes for any other path. The service is given a
 * fresh folder, so an empty folder proves that rejected or superseded installers were deleted.
 * Fields can be changed mid-test to make the server fail, lie about the download size, serve
 * tampered bytes or trust a different key.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelmeRen.Core.Updates;
using static PelmeRen.Tests.TestSupport;

namespace PelmeRen.Tests.Core;

public class UpdateTests
{
    private const string NotValid = "The update information was not valid.";
    private const string NotSigned = "This update is not signed by PelmeRen, so it was not used.";
    /// <summary>
    /// Both keys are created fresh on each run: releases are signed with ReleaseKey, while OtherKey
    /// produces valid signatures that the service must not trust.
    /// </summary>
    private static readonly ECDsa ReleaseKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly ECDsa OtherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>An installer that writes the arguments it was started with beside itself.</summary>
    private byte[] _installer = Encoding.UTF8.GetBytes("#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
    /// <summary>
    /// One test replaces this key after a download, and the launch that follows is refused, so the
    /// service consults this list again at launch.
    /// </summary>
    private readonly List<byte[]> _keys = new() { ReleaseKey.ExportSubjectPublicKeyInfo() };
    /// <summary>
    /// Maps a channel name to the JSON served for it; a channel with no entry gets 404.
    /// </summary>
    private readonly Dictionary<string, string> _channels = new();
    private readonly string _dir = NewFolder();
    /// <summary>
    /// Any status other than OK makes every request fail with that status.
    /// </summary>
    private HttpStatusCode _status = HttpStatusCode.OK;
    /// <summary>
    /// When set, this replaces the Content-Length declared on the installer download.
    /// </summary>
    private long? _declaredSize;

    private UpdateService Service(string current = "1.0.0") =>
        new(current, _dir, new HttpClient(new FakeHandler(Answer)), "https://updates.test/", releaseKeys: _keys);

    private HttpResponseMessage Answer(HttpRequestMessage request)
    {
        if (_status != HttpStatusCode.OK) return Reply(_status);
        // Any path other than the latest-release endpoint is treated as the installer download,
        // whatever host the release URL names.
        if (request.RequestUri!.AbsolutePath != "/v1/releases/latest")
        {
            var content = new ByteArrayContent(_installer);
            if (_declaredSize is { } size) content.Headers.ContentLength = size;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
        }
        // Slicing off the "?channel=" prefix leaves the channel name, so "?channel=beta" looks up
        // "beta".
        return _channels.TryGetValue(request.RequestUri.Query["?channel=".Length..], out var json)
            ? Reply(HttpStatusCode.OK, json) : Reply(HttpStatusCode.NotFound);
    }

    /// <summary>
    /// Signs the service's own SignedText of version, channel and hash using SHA-256 in the
    /// fixed-width r||s form, then base64-encodes it.
    /// </summary>
    private static string Sign(string version, string channel, string sha256, ECDsa key) =>
        Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(ReleaseSigning.SignedText(version, channel, sha256)),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    private string Release(string version, string channel = "stable", string? sha256 = null,
        string url = "https://cdn.test/setup.exe", string? signature = null, string? minSupported = null)
    {
        // The defaults give the correct uppercase hex hash of the current installer bytes and a
        // ReleaseKey signature, so each caller overrides only the field it is testing.
        sha256 ??= Convert.ToHexString(SHA256.HashData(_installer));
        signature ??= Sign(version, channel, sha256, ReleaseKey);
        // An anonymous object keeps the JSON names lowercase as written; a minSupported left out
        // is serialized as null.
        return JsonSerializer.Serialize(new { version, channel, url, sha256, signature, minSupported });
    }

    private async Task<UpdateService> Offered(string version = "1.1.0")
    {
        _channels["stable"] = Release(version);
        var service = Service();
        await service.CheckAsync("stable");
        Assert.Equal(UpdateState.UpdateAvailable, service.Status.State);
        return service;
    }

    [Fact]
    public async Task NewerSignedReleaseIsOffered()
    {
        _channels["stable"] = Release("1.1.0", minSupported: "1.0.5");
        var service = Service();
        await service.CheckAsync("stable");
        Assert.Equal(UpdateState.UpdateAvailable, service.Status.State);
        Assert.Equal("1.1.0", service.Status.Release!.Version);
        Assert.True(service.Status.HasUpdate);
        // minSupported 1.0.5 is above the current 1.0.0, so the update is required.
        Assert.True(service.Status.Required);
    }

    [Fact]
    public async Task BetaReaderGetsTheHigherOfStableAndBeta()
    {
        _channels["stable"] = Release("1.2.0");
        _channels["beta"] = Release("1.3.0-beta.1", "beta");
        var service = Service();
        // A beta reader gets 1.3.0-beta.1 over stable 1.2.0, while a stable reader never sees
        // beta.
        await service.CheckAsync("beta");
        Assert.Equal("1.3.0-beta.1", service.Status.Release!.Version);
        await service.CheckAsync("stable");
        Assert.Equal("1.2.0", service.Status.Release!.Version);

        // Stable 1.3.0 outranks 1.3.0-beta.1 because a pre-release sorts below its release, and a
        // beta channel that answers 404 still leaves the stable release on offer.
        _channels["stable"] = Release("1.3.0");
        await service.CheckAsync("beta");
        Assert.Equal("1.3.0", service.Status.Release!.Version);
        _channels.Remove("beta");
        await service.CheckAsync("beta");
        Assert.Equal((UpdateState.UpdateAvailable, "1.3.0"), (service.Status.State, service.Status.Release!.Version));
    }

    [Fact]
    public async Task EqualVersionIsUpToDateAndClearsOldInstallers()
    {
        // A check that finds nothing newer deletes this older installer from the download folder.
        File.WriteAllText(Path.Combine(_dir, "PelmeRen-Setup-0.9.0.exe"), "old");
        _channels["stable"] = Release("1.0.0");
        var service = Service();
        await service.CheckAsync("stable");
        Assert.Equal(UpdateState.UpToDate, service.Status.State);
        Assert.False(service.Status.HasUpdate);
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Theory]
    [InlineData("version", NotValid)]
    [InlineData("hash", NotValid)]
    [InlineData("url", NotValid)]
    [InlineData("json", NotValid)]
    [InlineData("unsigned", NotSigned)]
    [InlineData("other key", NotSigned)]
    public async Task BadReleaseInformationFailsTheCheck(string fault, string error)
    {
        var sha256 = Convert.ToHexString(SHA256.HashData(_installer));
        // Each case breaks one part: an unparseable version, the hash "abc", plain http, broken
        // JSON, an empty signature, or a correct signature made with an untrusted key.
        _channels["stable"] = fault switch
        {
            "version" => Release("1.x"),
            "hash" => Release("1.1.0", sha256: "abc"),
            "url" => Release("1.1.0", url: "http://cdn.test/setup.exe"),
            "json" => "{ not json",
            "unsigned" => Release("1.1.0", signature: ""),
            _ => Release("1.1.0", signature: Sign("1.1.0", "stable", sha256, OtherKey)),
        };
        var service = Service();
        await service.CheckAsync("stable");
        Assert.Equal((UpdateState.Failed, error), (service.Status.State, service.Status.Error));
    }

    [Fact]
    public async Task FailedCheckKeepsTheUpdateOnOffer()
    {
        var service = await Offered();
        // After an offer, a server error on the next check keeps the earlier offer and reports no
        // error.
        _status = HttpStatusCode.InternalServerError;
        await service.CheckAsync("stable");
        Assert.Equal((UpdateState.UpdateAvailable, null), (service.Status.State, service.Status.Error));
    }

    [Fact]
    public async Task DownloadIsNamedOnlyOnceItsHashMatches()
    {
        var service = await Offered();
        var seen = new List<UpdateStatus>();
        // Recording every status change lets the test check that no Downloading report claims 100
        // percent before Ready.
        service.Changed += seen.Add;
        await service.DownloadAsync();
        Assert.Equal((UpdateState.Ready, 100), (service.Status.State, service.Status.Percent));
        Assert.All(seen.Where(s => s.State == UpdateState.Downloading), s => Assert.True(s.Percent < 100));
        Assert.Equal(_installer, File.ReadAllBytes(service.ReadyInstallerPath!));
        // Only the finished installer is left in the folder, with no partial file beside it.
        Assert.Single(Directory.GetFiles(_dir));
    }

    [Theory]
    [InlineData(false, "The download did not match its checksum, so it was thrown away.")]
    [InlineData(true, "The download is larger than expected, so it was not used.")]
    public async Task BadDownloadFailsAndLeavesNoFile(bool oversized, string error)
    {
        var service = await Offered();
        // A declared 900 MB is refused as too large; otherwise the served bytes no longer match
        // the hash the release was published with.
        if (oversized) _declaredSize = 900L * 1024 * 1024;
        else _installer = Encoding.UTF8.GetBytes("tampered");
        await service.DownloadAsync();
        Assert.Equal((UpdateState.Failed, error), (service.Status.State, service.Status.Error));
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task CancelledDownloadIsOfferedAgain()
    {
        var service = await Offered();
        // A token that is already cancelled stops the download at once, returning to an offer at 0
        // percent with nothing on disk.
        await service.DownloadAsync(new CancellationToken(true));
        Assert.Equal((UpdateState.UpdateAvailable, 0), (service.Status.State, service.Status.Percent));
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task InstallerStartsWithItsArguments()
    {
        var service = await Offered();
        Assert.Equal("The update has not been downloaded yet.", service.LaunchInstaller(true, true, false));
        await service.DownloadAsync();
        // The installer is a shell script, so it needs the execute bit before it can be started.
        File.SetUnixFileMode(service.ReadyInstallerPath!, UnixFileMode.UserRead | UnixFileMode.UserExecute);

        Assert.Null(service.LaunchInstaller(true, true, false));
        var args = Path.Combine(_dir, "args.txt");
        // Waits up to 100 × 50 ms, five seconds in all, for the script to write its arguments.
        for (var i = 0; i < 100 && (!File.Exists(args) || new FileInfo(args).Length == 0); i++) await Task.Delay(50);
        // (true, true, false) gives the very silent, current-user form with relaunch=1, while
        // (false, false, true) gives /SILENT with relaunch=0 and no /CURRENTUSER.
        Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /CURRENTUSER /relaunch=1", File.ReadAllText(args).Trim());
        Assert.Equal("/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /relaunch=0", UpdateService.InstallerArguments(false, false, true));
    }

    [Fact]
    public async Task InstallerChangedOnDiskIsThrownAwayAndOfferedAgain()
    {
        var service = await Offered();
        await service.DownloadAsync();
        // Appending bytes after the download breaks the hash, which launch checks again before
        // starting anything.
        File.AppendAllText(service.ReadyInstallerPath!, "changed");
        Assert.Equal("The downloaded update did not match its checksum, so it was thrown away.", service.LaunchInstaller(true, false, false));
        Assert.Equal(UpdateState.UpdateAvailable, service.Status.State);
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task InstallerWhoseSignatureNoLongerHoldsIsRefused()
    {
        var service = await Offered();
        await service.DownloadAsync();
        // Swapping the trusted key after the download makes the stored signature fail at launch,
        // which deletes the file and leaves the state Failed.
        _keys[0] = OtherKey.ExportSubjectPublicKeyInfo();
        Assert.Equal(NotSigned, service.LaunchInstaller(true, false, false));
        Assert.Equal(UpdateState.Failed, service.Status.State);
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public void VersionsUrlsAndStatusFlags()
    {
        // A pre-release sorts below its release, parts compare as numbers so 10 beats 9, and a
        // missing part counts as 0.
        Assert.True(UpdateService.CompareVersions("1.2.0-beta", "1.2.0") < 0);
        Assert.True(UpdateService.CompareVersions("1.10.0", "1.9.9") > 0);
        Assert.Equal(0, UpdateService.CompareVersions("1.2", "1.2.0"));
        // HTTPS is allowed, and plain http only for 127.0.0.1.
        Assert.True(UpdateService.IsAllowedUrl("https://cdn.test/a.exe"));
        Assert.True(UpdateService.IsAllowedUrl("http://127.0.0.1:5080/a.exe"));
        Assert.False(UpdateService.IsAllowedUrl("http://cdn.test/a.exe"));

        // Required compares the current version with the release's 1.0.0 whatever the state;
        // HasUpdate is false when there is no release.
        var release = new ReleaseInfo("1.1.0", "stable", "https://cdn.test/a.exe", "", null, null, "1.0.0");
        Assert.True(new UpdateStatus(UpdateState.Failed, "0.9.0", release).Required);
        Assert.False(new UpdateStatus(UpdateState.Ready, "1.0.0", release).Required);
        Assert.False(new UpdateStatus(UpdateState.Failed, "0.9.0").HasUpdate);
    }
}
