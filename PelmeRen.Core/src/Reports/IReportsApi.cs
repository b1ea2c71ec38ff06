namespace PelmeRen.Core.Reports;

/// <summary>The server answered, and here is what it said about this submission.</summary>
public enum ReportOutcome
{
    /// <summary>2xx - the report is in and acknowledged.</summary>
    Sent,

    /// <summary>The endpoint is switched off. Postpone-forever: stop asking, keep working.</summary>
    Declined,

    /// <summary>Malformed or oversized.</summary>
    Rejected,

    /// <summary>401 or 428. The caller holds the recovery decision - this layer cannot.</summary>
    SignInRequired,

    /// <summary>No network, or a transient error. Nothing is lost - retry on the next start.</summary>
    Unreachable
}

/// <summary>What the user wrote, and the app version it was written in.</summary>
public sealed record FeedbackPayload(string Message, string AppVersion);

/// <summary>
/// Only feedback returns an id besides the outcome. The config read has no ReportOutcome: an
/// unreachable server shows as null, so null must not be read as disabled.
/// </summary>
public interface IReportsApi
{
    /// <summary>POST /report/crash.</summary>
    Task<ReportOutcome> SendCrashAsync(string json, CancellationToken ct);

    /// <summary>POST /report/feedback.</summary>
    Task<(ReportOutcome Outcome, string? Id)> SendFeedbackAsync(FeedbackPayload payload, CancellationToken ct);

    /// <summary>
    /// GET /report/config - the crash-reporting switch the server holds. Null when the server
    /// cannot be reached.
    /// </summary>
    Task<bool?> GetCrashEnabledAsync(CancellationToken ct);
}
