namespace PelmeRen.Core.Licensing;

/// <summary>
/// The Store members below are tagged Standard or Pro, after the two Store routes that ILicenseApi
/// describes.
/// </summary>
public enum SignInOutcome
{
    Success,
    Cancelled,
    Denied,
    CodeExpired,
    NoActivePlan,
    DeviceLimit,
    InvalidKey,
    Unreachable,
    Failed,

    /// <summary>
    /// Signed in fine, but this account holds no active subscription - a Store purchase is what
    /// would get it there.
    /// </summary>
    NeedsStorePurchase,

    /// <summary>Confirmed live with the Store, but the server has no record of it. Standard.</summary>
    NoStorePurchase,

    /// <summary>That purchase is already on somebody else's account. Pro.</summary>
    StorePurchaseLinkedElsewhere,

    /// <summary>The customer backed out of the Store's own purchase sheet. Standard.</summary>
    StorePurchaseCancelled,

    StoreUnavailable
}
