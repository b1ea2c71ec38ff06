/*
 * Lists the five states a licence can be in.
 */
namespace PelmeRen.Core.Licensing;

public enum LicenseState
{
    Free,
    Active,
    OfflineGrace,
    Expired,
    NeedsUpdate
}
