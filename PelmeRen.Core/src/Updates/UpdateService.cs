using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelmeRen.Core.Licensing;
using PelmeRen.Core.Utils;

namespace PelmeRen.Core.Updates;

/// <summary>
/// Finds, downloads and installs a newer PelmeRen in the background.
///
/// The desktop build installs itself with the same Inno Setup installer a person uses,
/// so Desktop shortcuts, the Start menu entry and the install folder keep working however
/// it was installed.
///
/// An update that cannot be used is thrown away, so a bad download never replaces the
/// running install:
///  - the file must match the SHA-256 the update server recorded for it;
///  - when release keys are embedded, that SHA-256 must also carry a detached ECDSA P-256
///    signature made by one of them (the latest.json served over HTTPS is in the server's
///    hands, so the hash alone proves only transport integrity).
/// A device that predates release signing has no embedded keys and simply relies on HTTPS
/// plus the SHA-256, which is the right trade until a key ships with it.
/// </summary>
public sealed class UpdateService : IDisposable
{
    /// <summary>
    /// The installer is refused past this size rather than filling a disk before it is used. A
    /// release is tens of megabytes; this is far above that and far below anything hostile.
    /// </summary>
    private const long MaxInstallerBytes = 800L * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly bool _ownsClient;
    private readonly string _apiUrl;
    private readonly string _dir;
    private readonly Func<DateTime> _now;
    private readonly IReadOnlyList<byte[]> _releaseKeys;

    public UpdateService(
        string currentVersion,
        string? updatesDir = null,
        HttpClient? http = null,
        string? apiUrl = null,
        Func<DateTime>? now = null,
        IReadOnlyList<byte[]>? releaseKeys = null)
    {
        _releaseKeys = releaseKeys ?? ReleasePublicKeys.All;
        // Only a client created here is disposed; one passed in remains owned by the caller.
        _ownsClient = http == null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // A User-Agent the caller has already set is left as it is.
        if (_http.DefaultRequestHeaders.UserAgent.Count == 0)
        {
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("PelmeRen/" + currentVersion);
        }

        // The trailing slash is removed so the path added in FetchAsync never produces a double
        // slash.
        _apiUrl = (apiUrl ?? LicenseApiClient.DefaultApiUrl).TrimEnd('/');
        _dir = updatesDir ?? Path.Combine(AppStorage.AppDataDirectory, "updates");
        _now = now ?? (() => DateTime.UtcNow);

        Status = new UpdateStatus(UpdateState.Idle, currentVersion, null, 0, null, null);
    }

    public UpdateStatus Status { get; private set; }

    public event Action<UpdateStatus>? Changed;

    public string? ReadyInstallerPath =>
        Status.State == UpdateState.Ready && Status.Release != null ? InstallerPath(Status.Release) : null;

    private string InstallerPath(ReleaseInfo release) =>
        Path.Combine(_dir, "PelmeRen-Setup-" + release.Version + ".exe");

    private void Set(UpdateStatus status)
    {
        Status = status;
        // The status is stored before listeners run, so a listener that throws still leaves Status
        // current.
        try
        {
            Changed?.Invoke(status);
        }
        catch
        {
            // A listener's problem must not be a download's.
        }
    }

    // ---------------------------------------------------------------- check

    /// <summary>
    /// Asks the update server what is current for this channel. Never launches anything; an
    /// offline check is ordinary and says so calmly.
    /// </summary>
    public async Task CheckAsync(string channel, CancellationToken ct = default)
    {
        // The busy flag is claimed under the lock, and a second caller returns at once rather than
        // waiting its turn.
        lock (_gate)
        {
            if (_busy)
            {
                return;
            }
            _busy = true;
        }

        var current = Status;
        try
        {
            // Available and Ready are kept while checking, so a background check does not hide an
            // update the user can already act on.
            if (current.State is not (UpdateState.UpdateAvailable or UpdateState.Ready))
            {
                Set(current with { State = UpdateState.Checking, Error = null });
            }

            // The first release of a channel exists as a stable file, so a beta reader falls
            // back to stable rather than being denied the only release there is.
            ReleaseInfo? release = null;
            var channels = string.Equals(channel, "beta", StringComparison.OrdinalIgnoreCase)
                ? new[] { "stable", "beta" }
                : new[] { "stable" };
            foreach (var c in channels)
            {
                var found = await FetchAsync(c, ct);
                // The higher version wins when both channels answer; a stable build newer than the
                // latest beta is taken over it.
                if (found != null && (release == null || CompareVersions(found.Version, release.Version) > 0))
                {
                    release = found;
                }
            }

            var checkedAt = _now();
            if (release != null && CompareVersions(release.Version, Status.CurrentVersion) > 0)
            {
                // An installer left from an earlier run is reused only if its hash still matches;
                // otherwise the release is offered for download again.
                var ready = File.Exists(InstallerPath(release)) && await HashMatchesAsync(InstallerPath(release), release.Sha256, ct);
                Set(new UpdateStatus(ready ? UpdateState.Ready : UpdateState.UpdateAvailable,
                    Status.CurrentVersion, release, ready ? 100 : 0, null, checkedAt));
            }
            else
            {
                // With nothing newer on offer every stored installer is stale, so keep is null and
                // all of them are removed.
                CleanOldInstallers(null);
                Set(new UpdateStatus(UpdateState.UpToDate, Status.CurrentVersion, release, 0, null, checkedAt));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancelled check restores the status captured before it began, including a Ready
            // state that Checking never replaced.
            Set(current);
        }
        catch (Exception ex)
        {
            var message = ex is UpdateInfoException ? ex.Message : "Could not reach the update server.";
            // A failed check is calm: the running version keeps working, and the next check simply tries again.
            Set(current.HasUpdate && current.State != UpdateState.Failed
                ? current with { CheckedAtUtc = _now() }
                : current with { State = UpdateState.Failed, Error = message, CheckedAtUtc = _now() });
        }
        finally
        {
            // The flag is cleared in finally, so a thrown or cancelled check never leaves the gate
            // closed.
            lock (_gate)
            {
                _busy = false;
            }
        }
    }

    private async Task<ReleaseInfo?> FetchAsync(string channel, CancellationToken ct)
    {
        using var response = await _http.GetAsync(_apiUrl + "/v1/releases/latest?channel=" + channel, ct);
        // A 404 means the channel has no release yet; it is not treated as an error.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new UpdateInfoException("The update server did not answer as expected.");
        }

        ReleaseInfo release;
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            // A field that is missing or not a string reads as empty, and empty optional fields
            // become null below.
            static string S(JsonElement el, string name) =>
                el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

            release = new ReleaseInfo(
                S(root, "version"),
                S(root, "channel"),
                S(root, "url"),
                S(root, "sha256").ToLowerInvariant(),
                S(root, "notes"),
                S(root, "publishedAt") is { Length: > 0 } p ? p : null,
                S(root, "minSupported") is { Length: > 0 } m ? m : null,
                S(root, "signature") is { Length: > 0 } sig ? sig : null);
        }
        catch (JsonException)
        {
            throw new UpdateInfoException("The update information was not valid.");
        }

        // The shape checks come before the signature check, so only a well-formed version, hash
        // and URL reach the signature code.
        if (!VersionShape.IsMatch(release.Version) || !Sha256Shape.IsMatch(release.Sha256) ||
            !IsAllowedUrl(release.Url) ||
            (release.MinSupported != null && !VersionShape.IsMatch(release.MinSupported)))
        {
            throw new UpdateInfoException("The update information was not valid.");
        }

        if (!SignatureAcceptable(release))
        {
            throw new UpdateInfoException("This update is not signed by PelmeRen, so it was not used.");
        }

        return release;
    }

    private bool SignatureAcceptable(ReleaseInfo release)
    {
        // A device with no keys embedded predates release signing and proves only HTTPS plus
        // the hash below; a device that has them requires a signature from one of them.
        return _releaseKeys.Count == 0 ||
               ReleaseSigning.Verify(release.Version, release.Channel, release.Sha256, release.Signature, _releaseKeys);
    }

    /// <summary>
    /// The only places an installer may be fetched from. HTTPS in general, plain HTTP for
    /// the loopback address the tests and a local server use, and nothing else: an update
    /// must never be downloaded over a link anything on the wire can read.
    /// </summary>
    public static bool IsAllowedUrl(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback));
    }

    // ---------------------------------------------------------------- download

    /// <summary>
    /// Downloads the installer into a file of its own, checks it against the recorded
    /// SHA-256 before it is allowed near the installer, and then leaves the app ready to
    /// update. A failed or corrupt download is deleted rather than kept.
    /// </summary>
    public async Task DownloadAsync(CancellationToken ct = default)
    {
        var release = Status.Release;
        // Only Available and Failed carry on: a Failed status still holds the release it was about
        // to fetch, so a retry needs no new check.
        if (release == null || Status.State is UpdateState.Idle or UpdateState.Checking or UpdateState.UpToDate or UpdateState.Ready)
        {
            return;
        }

        lock (_gate)
        {
            if (_busy)
            {
                return;
            }
            _busy = true;
        }

        var target = InstallerPath(release);
        // Bytes go to a .part file and only take the installer name after the hash check, so an
        // interrupted or corrupt download never looks ready.
        var part = target + ".part";

        try
        {
            Directory.CreateDirectory(_dir);
            // Every installer except the one for this release goes before the download starts, so
            // at most one old or partial file is kept beside the new one.
            CleanOldInstallers(release);
            Set(Status with { State = UpdateState.Downloading, Percent = 0, Error = null });

            using var response = await _http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                throw new UpdateInfoException("The download did not start. It will be tried again later.");
            }

            var total = response.Content.Headers.ContentLength;
            // A declared size over the limit is refused before any byte is written; the loop below
            // still counts bytes, because the header may be missing or wrong.
            if (total is > MaxInstallerBytes)
            {
                throw new UpdateInfoException("The download is larger than expected, so it was not used.");
            }
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            long read = 0;
            var lastPercent = -1;
            await using (var stream = await response.Content.ReadAsStreamAsync(ct))
            await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await stream.ReadAsync(buffer, ct)) > 0)
                {
                    read += n;
                    if (read > MaxInstallerBytes)
                    {
                        throw new UpdateInfoException("The download is larger than expected, so it was not used.");
                    }
                    hash.AppendData(buffer, 0, n);
                    await file.WriteAsync(buffer.AsMemory(0, n), ct);

                    // With no Content-Length the percent stays 0 for the whole download; a length
                    // the server understates can push read*100/total past 100, so the reported
                    // value is capped below.
                    var percent = total is > 0 ? (int)(read * 100 / total.Value) : 0;
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        // Percent is held at 99 until the hash has been checked and the file
                        // moved, so 100 always means a verified installer is in place.
                        Set(Status with { Percent = Math.Min(percent, 99) });
                    }
                }
            }

            // ToHexString gives upper case and the recorded hash is lower case, hence the
            // case-insensitive comparison.
            var actual = Convert.ToHexString(hash.GetHashAndReset());
            if (!string.Equals(actual, release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(part);
                throw new UpdateInfoException("The download did not match its checksum, so it was thrown away.");
            }

            // Any earlier file at the target name is removed first, since File.Move without
            // overwrite throws when the destination exists.
            TryDelete(target);
            File.Move(part, target);
            Set(Status with { State = UpdateState.Ready, Percent = 100 });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancelled download goes back to Available, not Failed, so the user can simply
            // start it again.
            TryDelete(part);
            Set(Status with { State = UpdateState.UpdateAvailable, Percent = 0 });
        }
        catch (Exception ex)
        {
            TryDelete(part);
            Set(Status with { State = UpdateState.Failed, Percent = 0,
                Error = ex is UpdateInfoException ? ex.Message : "The download failed. It will be tried again later." });
        }
        finally
        {
            lock (_gate)
            {
                _busy = false;
            }
        }
    }

    private static async Task<bool> HashMatchesAsync(string path, string expected, CancellationToken ct)
    {
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
            return string.Equals(Convert.ToHexString(hash), expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static bool HashMatches(string path, string expected)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);
            return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            return false;
        }
    }

    // ---------------------------------------------------------------- install

    /// <summary>
    /// The Inno Setup command line for an unattended update: silent or fully silent, no
    /// message boxes, no reboot, running copies closed, optionally a per-user install, and
    /// whether the app should start again afterwards.
    /// </summary>
    public static string InstallerArguments(bool relaunch, bool perUser, bool visible)
    {
        return (visible ? "/SILENT" : "/VERYSILENT")
            + " /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS"
            + (perUser ? " /CURRENTUSER" : "")
            + $" /relaunch={(relaunch ? 1 : 0)}";
    }

    /// <summary>
    /// Starts the downloaded installer after checking it once more, so a file changed on disk
    /// since the download is never run. Returns null once the installer has started, or a
    /// message saying why it did not.
    /// </summary>
    public string? LaunchInstaller(bool relaunch, bool perUser, bool visible)
    {
        var path = ReadyInstallerPath;
        var release = Status.Release;
        if (path == null || release == null || !File.Exists(path))
        {
            return "The update has not been downloaded yet.";
        }

        // The file is hashed again just before it runs, since it may have been changed on disk
        // after the download finished.
        if (!HashMatches(path, release.Sha256))
        {
            TryDelete(path);
            Set(Status with { State = UpdateState.UpdateAvailable, Percent = 0 });
            return "The downloaded update did not match its checksum, so it was thrown away.";
        }

        // The signature is checked again here too; a failure is final (Failed), unlike a hash
        // mismatch, which only sends the release back to be downloaded.
        if (!SignatureAcceptable(release))
        {
            TryDelete(path);
            Set(Status with { State = UpdateState.Failed, Percent = 0, Error = "This update is not signed by PelmeRen, so it was not used." });
            return "This update is not signed by PelmeRen, so it was not used.";
        }

        try
        {
            // UseShellExecute lets Windows show the elevation prompt the installer may ask for.
            Process.Start(new ProcessStartInfo(path, InstallerArguments(relaunch, perUser, visible))
            {
                UseShellExecute = true,
                WorkingDirectory = _dir
            });
            return null;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // The elevation prompt was declined.
            return "The update was cancelled.";
        }
        catch (Exception ex)
        {
            return "The update could not start: " + ex.Message;
        }
    }

    private void CleanOldInstallers(ReleaseInfo? keep)
    {
        try
        {
            if (!Directory.Exists(_dir))
            {
                return;
            }
            var keepName = keep == null ? null : Path.GetFileName(InstallerPath(keep));
            foreach (var file in Directory.GetFiles(_dir, "PelmeRen-Setup-*"))
            {
                if (!string.Equals(Path.GetFileName(file), keepName, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(file);
                }
            }
        }
        catch
        {
            // An old installer taking space is not worth an error.
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort.
        }
    }

    // ---------------------------------------------------------------- versions

    private static readonly Regex VersionShape = new(@"^\d+(\.\d+){1,3}(-[0-9A-Za-z.]+)?$", RegexOptions.Compiled);
    private static readonly Regex Sha256Shape = new("^[0-9a-fA-F]{64}$", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed class UpdateInfoException : Exception
    {
        public UpdateInfoException(string message) : base(message) { }
    }

    /// <summary>
    /// Compares X.Y.Z versions, treating a pre-release as older than the release it precedes.
    /// A part that is not a number counts as zero.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        var (nums, pre) = Split(a);
        var (nums2, pre2) = Split(b);
        // The shorter version is padded with zeros, so 1.2 and 1.2.0 compare equal.
        for (var i = 0; i < Math.Max(nums.Length, nums2.Length); i++)
        {
            var x = i < nums.Length ? nums[i] : 0;
            var y = i < nums2.Length ? nums2[i] : 0;
            if (x != y)
            {
                return x.CompareTo(y);
            }
        }
        // When the numbers match, a pre-release sorts below the release: 1.2.0-beta vs 1.2.0 gives
        // -1. Two pre-releases compare equal whatever their tags.
        return pre == pre2 ? 0 : pre ? -1 : 1;

        static (int[] Nums, bool IsPrerelease) Split(string v)
        {
            var dash = v.IndexOf('-');
            var core = dash >= 0 ? v[..dash] : v;
            // Only the part before the first dash is split into numbers, so a dash inside the tag
            // has no effect on the order.
            return (core.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray(), dash >= 0);
        }
    }
    public void Dispose()
    {
        if (_ownsClient)
        {
            _http.Dispose();
        }
    }

    // ---------------------------------------------------------------- busy gate

    /// <summary>
    /// One check or download at a time, from the button and from the
    /// background loop. Plain lock/return rather than Monitor.TryEnter: an await
    /// must not hold a Monitor across a suspension.
    /// </summary>
    private readonly object _gate = new();
    private bool _busy;
}
