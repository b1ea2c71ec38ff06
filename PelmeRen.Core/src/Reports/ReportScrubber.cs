using System.Text.RegularExpressions;

namespace PelmeRen.Core.Reports;

/// <summary>
/// Takes what identifies a person out of report text before it is written: e-mail addresses,
/// the user's name and the machine's name (as in profile paths), each replaced by a fixed
/// placeholder.
/// </summary>
public static class ReportScrubber
{
    private static readonly Regex Email = new(@"[\w.+-]+@[\w-]+(\.[\w-]+)+", RegexOptions.Compiled);

    /// <summary>Scrubs the text, then cuts it to maxLength characters.</summary>
    public static string Scrub(string? text, int maxLength)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // E-mail addresses go first, so a name inside one does not break its shape; the machine's
        // name goes before the user's, since it often holds the user's name.
        var scrubbed = Email.Replace(text, "<email>");
        scrubbed = Replace(scrubbed, Environment.MachineName, "<machine>");
        scrubbed = Replace(scrubbed, Environment.UserName, "<user>");
        return scrubbed.Length > maxLength ? scrubbed[..maxLength] : scrubbed;
    }

    private static string Replace(string text, string? name, string placeholder) =>
        string.IsNullOrWhiteSpace(name) ? text : text.Replace(name, placeholder, StringComparison.OrdinalIgnoreCase);
}
