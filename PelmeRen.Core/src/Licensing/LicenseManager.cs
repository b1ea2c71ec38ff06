namespace PelmeRen.Core.Licensing;

/// <summary>
/// The process-wide licence state. The app sets CurrentToken whenever a sign-in, activation or
/// refresh returns a token; clients that authenticate with the licence read it from here.
/// </summary>
public sealed class LicenseManager
{
    public static LicenseManager Instance { get; } = new();

    private LicenseManager() { }

    /// <summary>The token of the signed-in licence, or null while none is held.</summary>
    public string? CurrentToken { get; set; }
}
