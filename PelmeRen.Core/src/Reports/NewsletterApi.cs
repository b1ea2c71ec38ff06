using System.Net.Http.Json;
using System.Text.Json.Serialization;
using PelmeRen.Core.Licensing;

namespace PelmeRen.Core.Reports;

public enum NewsletterOutcome
{
    Ok,

    SignInRequired,

    /// <summary>A genuine 4xx - the body is wrong and retrying will not help.</summary>
    Rejected,

    /// <summary>No network, or a transient 5xx - keep the intent and try again.</summary>
    Unreachable
}

public interface INewsletterApi
{
    Task<(NewsletterOutcome Outcome, bool Subscribed)> GetAsync(CancellationToken ct);

    /// <summary>
    /// On Unreachable the intended value should be kept and resent later; Rejected will fail the
    /// same again.
    /// </summary>
    Task<NewsletterOutcome> SetAsync(bool subscribed, string source, CancellationToken ct);
}
