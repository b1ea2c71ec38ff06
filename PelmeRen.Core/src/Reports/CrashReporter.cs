using System.Text.Json;
using PelmeRen.Core.Licensing;
using PelmeRen.Core.Utils;

namespace PelmeRen.Core.Reports;

/// <summary>
/// Records unhandled desktop crashes as local JSON report files. Consent is re-read at every
/// decision; reports are de-duplicated per run, kept for retry while offline, and dropped when
/// the server switches crash reporting off.
/// </summary>
public sealed class CrashReporter
{
    public const string Yes = "yes", No = "no", Unset = "unset";

    private const int MaxPending = 10;
    private const int MaxSendsPerRun = 5;

    private readonly string _folder;
    private readonly Func<string> _consent;
    private readonly Func<string> _installId;
    private readonly string _appVersion;
    private readonly Func<DateTime> _now;
    private readonly HashSet<string> _seenThisRun = new();

    public CrashReporter(string folder, string appVersion, Func<string> consent,
        Func<string> installId, Func<DateTime>? now = null)
    {
        _folder = folder;
        _appVersion = appVersion;
        _consent = consent;
        _installId = installId;
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>Process singleton once <see cref="Initialize"/> has been called.</summary>
    public static CrashReporter? Instance { get; private set; }

    /// <summary>
    /// The folder and consent delegate are fixed by the first call; later calls with another
    /// version keep the existing instance.
    /// </summary>
    public static void Initialize(string appVersion) => Instance ??= new CrashReporter(
        Path.Combine(AppStorage.AppDataDirectory, "Crashes"), appVersion,
        () => AppSettings.Current.CrashReportConsent, EnsureInstallId);

    /// <summary>Reads the installer's recorded crash-reports choice and returns Yes only when the
    /// user agreed; otherwise null.</summary>
    public static string? ReadInstallerChoice(string appFolder)
        => InstallerChoices.IsYes(appFolder, "crashreports") ? Yes : null;

    /// <summary>
    /// Creates and saves an id only when none is stored, so every report from this install carries
    /// the same id.
    /// </summary>
    private static string EnsureInstallId()
    {
        var settings = AppSettings.Current;
        if (string.IsNullOrWhiteSpace(settings.CrashInstallId))
        {
            settings.CrashInstallId = Guid.NewGuid().ToString();
            settings.Save(false);
        }
        return settings.CrashInstallId!;
    }

    public string Consent => _consent();
    public int PendingCount => Directory.Exists(_folder)
        ? Directory.GetFiles(_folder, "crash-*.json").Length : 0;

    /// <summary>Capture a crash. Must never itself throw; dropped under No.</summary>
    public void Record(Exception ex, string source)
    {
        // Only an explicit No drops the crash here; Unset still records, and the send step decides
        // later.
        if (ex is null || Consent == No) return;
        try
        {
            var exClass = ex.GetType().FullName ?? ex.GetType().Name;
            var scrubbed = ReportScrubber.Scrub(ex.ToString(), 16000);
            // The de-dup key uses the first "at " frame of the scrubbed text; a trace with no
            // frames gets an empty frame, so only its class tells crashes apart.
            var topFrame = scrubbed.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith("at ", StringComparison.Ordinal)) ?? "";
            if (!_seenThisRun.Add($"{exClass}|{topFrame.Trim()}")) return; // de-dup per run

            Directory.CreateDirectory(_folder);
            // File names begin with a fixed-width UTC timestamp, so ordinal order is oldest first.
            var files = Directory.GetFiles(_folder, "crash-*.json").OrderBy(f => f, StringComparer.Ordinal).ToList();
            // Frees slots before writing, so at most MaxPending files remain: with 10 on disk the
            // oldest is deleted and the count becomes 10 again.
            while (files.Count >= MaxPending) { File.Delete(files[0]); files.RemoveAt(0); } // ring buffer

            var body = new
            {
                v = true, appVersion = _appVersion, build = BuildEnvironment.Name,
                os = ReportScrubber.Scrub(System.Runtime.InteropServices.RuntimeInformation.OSDescription, 120),
                runtime = Environment.Version.ToString(),
                exClass = ReportScrubber.Scrub(exClass, 200),
                message = ReportScrubber.Scrub(ex.Message, 1000),
                stack = scrubbed,
                source,
                installId = "pending", // stamped at send — never persisted in the file
                occurredAt = _now().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            };
            // The GUID suffix keeps two crashes in the same millisecond from overwriting each
            // other.
            File.WriteAllText(Path.Combine(_folder,
                $"crash-{_now():yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json"), JsonSerializer.Serialize(body, Json));
        }
        catch { } // crash-safety: never crash the thing catching crashes
    }

    /// <summary>Drop everything pending without sending.</summary>
    public void DiscardPending()
    {
        if (!Directory.Exists(_folder)) return;
        foreach (var f in Directory.GetFiles(_folder, "crash-*.json")) TryDelete(f);
    }

    /// <summary>Send pending reports under the policy above; returns how many left the device.
    /// Unreachable entries are retried on a later run — nothing is deleted when unreachable.</summary>
    public async Task<int> SendPendingAsync(IReportsApi api, CancellationToken ct = default)
    {
        if (!Directory.Exists(_folder)) return 0;
        var files = Directory.GetFiles(_folder, "crash-*.json").OrderBy(f => f, StringComparer.Ordinal).ToList();
        if (files.Count == 0) return 0;

        // Consent is read once per call so one decision covers every file in this batch.
        var consent = Consent;
        if (consent == No) // declining erases pending reports
        {
            foreach (var f in files) TryDelete(f);
            return 0;
        }
        // Unset keeps the files and sends nothing until the user chooses.
        if (consent != Yes) return 0;

        // Only an explicit false drops reports; a null result carries on to sending.
        var enabled = await api.GetCrashEnabledAsync(ct);
        if (enabled is false) // server kill switch — drop quietly
        {
            foreach (var f in files) TryDelete(f);
            return 0;
        }

        var sent = 0;
        var offline = false;
        foreach (var file in files.Take(MaxSendsPerRun))
        {
            string json;
            try { json = File.ReadAllText(file); }
            catch { TryDelete(file); continue; }
            // The id is swapped into the serialized text at send time, so the stored file never
            // holds it.
            json = json.Replace("\"installId\":\"pending\"", $"\"installId\":\"{_installId()}\"", StringComparison.Ordinal);
            var outcome = await api.SendCrashAsync(json, ct);
            if (outcome == ReportOutcome.Unreachable) { offline = true; break; } // retry next run
            // Any outcome other than Unreachable removes the file, including rejections, so only
            // Sent counts toward the return value.
            TryDelete(file);
            if (outcome == ReportOutcome.Sent) sent++;
        }
        // Files beyond the per-run limit are dropped after a reachable pass, so at most
        // MaxSendsPerRun are ever sent per run.
        if (!offline) foreach (var f in files.Skip(MaxSendsPerRun)) TryDelete(f); // flush — but not while offline (retry later)
        return sent;
    }

    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = false };
}
