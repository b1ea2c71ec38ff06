/*
 * Vocabulary for licensing replies: a five-way outcome enum, a record of four optional link
 * strings, and the plan keys as lowercase string constants.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using PelmeRen.Core.Models;

namespace PelmeRen.Core.Licensing;

public enum LicenseApiOutcome
{
    Ok,
    Pending,
    Linked,
    Refused,
    Unreachable
}

public sealed record LinkResult(
    string? CollectionsId, string? ReferralCode, string? CollectionsTicket, string? ReferredByCode);

public static class PlanKeys
{
    public const string Free = "free";
    public const string Lite = "lite";
    public const string Basic = "basic";
    public const string Pro = "pro";
}
