namespace PelmeRen.Core.Licensing;

/// <summary>
/// The Microsoft Store's view of what is owned.
/// </summary>
public interface IStoreEntitlements
{
    /// <summary>
    /// Whether there is anything behind this seam to ask.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Pro's sign-in handle, obtained from the Store for the given ticket.
    /// </summary>
    Task<string?> GetCollectionsIdAsync(StoreTicket ticket, CancellationToken ct);

    /// <summary>The catalogue, with the Store's prices from this user's region. Pro's.</summary>
    Task<IReadOnlyList<StoreOffer>> GetOffersAsync(CancellationToken ct);

    /// <summary>The first-time buy. Not how Pro arrives - see GetCollectionsIdAsync.</summary>
    Task<StorePurchaseOutcome> PurchaseAsync(string storeId, CancellationToken ct);
}

/// <summary>One Store product: the id that PurchaseAsync takes and the price shown for this region.</summary>
public sealed record StoreOffer(string StoreId, string Price);
