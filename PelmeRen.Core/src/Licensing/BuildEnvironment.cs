namespace PelmeRen.Core.Licensing;

/// <summary>
/// Licensing-service endpoints, in one place per environment.
///
/// This is the default build: it points at the public production API and the public site. No URL
/// arrives in the licence token.
/// </summary>
public static class BuildEnvironment
{
    /// <summary>
    /// Consts are copied into calling assemblies when they compile, so changing any value here
    /// needs those assemblies rebuilt too.
    /// </summary>
    public const string Name = "prod";

    /// <summary>The licensing API. No trailing slash.</summary>
    public const string ApiUrl = "https://api.licensing.example";

    /// <summary>The website, for the ‘manage your plans' and ‘get a plan' links.</summary>
    public const string SiteUrl = "https://www.licensing.example";

    /// <summary>
    /// Whether a LicensingServer=host:port direct-connect address may repoint the app.
    /// </summary>
    public const bool AllowServerOverride = false;
}
