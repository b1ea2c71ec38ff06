namespace PelmeRen.Core.Licensing;

public interface ILicenseApi
{
    /// <summary>
    /// Starts a device sign-in; the deviceCode taken by the polling and Store methods below comes
    /// from here.
    /// </summary>
    Task<DeviceCodeInfo> StartDeviceSignInAsync(string appVersion, CancellationToken ct);
    Task<LicenseApiResult> PollDeviceSignInAsync(string deviceCode, string appVersion,
        bool store, CancellationToken ct);
    Task<LicenseApiResult> ActivateWithKeyAsync(string key, string appVersion, CancellationToken ct);
    /// <summary>
    /// Takes the current token; collectionsId is nullable, so a refresh may go without one.
    /// </summary>
    Task<LicenseApiResult> RefreshAsync(string token, string appVersion, string? collectionsId, CancellationToken ct);
    /// <summary>
    /// Needs only the token being given up; no app version is sent.
    /// </summary>
    Task<LicenseApiResult> DeactivateAsync(string token, CancellationToken ct);

    /// <summary>Asks the server to confirm a live Microsoft Store purchase. The Standard buy.</summary>
    Task<StoreTicket> GetStoreTicketAsync(string deviceCode, string token, CancellationToken ct);

    /// <summary>Links a signed-in sign-in code already holding a live Store entitlement. Pro.</summary>
    Task<LicenseApiResult> RedeemStorePurchaseAsync(string deviceCode, string collectionsId,
        string appVersion, CancellationToken ct);

    /// <summary>
    /// Takes no token or device code, so the result is the same for every user.
    /// </summary>
    Task<IReadOnlyList<CataloguePlan>> GetCataloguePlansAsync(CancellationToken ct);
}
