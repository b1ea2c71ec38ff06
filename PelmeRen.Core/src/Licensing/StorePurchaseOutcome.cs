namespace PelmeRen.Core.Licensing;

public enum StorePurchaseOutcome
{
    /// <summary>Purchased, or purchased and now invoiced - both are money taken.</summary>
    Succeeded,

    /// <summary>Already owned - nothing shown, nothing to buy, straight to the server.</summary>
    AlreadyPurchased,

    /// <summary>
    /// The customer declined; unlike NotAvailable, this is a choice, not a block.
    /// </summary>
    Cancelled,

    /// <summary>Blocked by policy or device - distinct from a decline so the UI can leave.</summary>
    NotAvailable,

    Failed
}
