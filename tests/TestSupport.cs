/*
 * Sends every test's user data into a fresh temporary folder by setting HOME and XDG_DATA_HOME
 * when the module loads. It also supplies helpers for new scratch folders and canned JSON replies,
 * and a fake HTTP handler that records each request with its body before returning the test's
 * answer.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelmeRen.Tests;

/// <summary>Points the user's data folder at a temporary one before any test touches it.</summary>
internal static class TestSupport
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "pelmeren-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A module initializer runs before any other code in this assembly, so no path is computed
    /// from the real home folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryUserFolder()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    public static HttpResponseMessage Reply(HttpStatusCode status, string json = "") =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

/// <summary>Answers each request with what the test sets, and keeps what was sent.</summary>
internal sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Each request is stored with its body read as text, or an empty string when it has none.
    /// </summary>
    public List<(HttpRequestMessage Request, string Body)> Seen { get; } = new();

    public FakeHandler(HttpStatusCode status, string json = "") : this(_ => TestSupport.Reply(status, json)) { }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Seen.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct)));
        return answer(request);
    }

    /// <summary>
    /// This throws if no request has been sent yet.
    /// </summary>
    public string LastBody => Seen[^1].Body;
}
