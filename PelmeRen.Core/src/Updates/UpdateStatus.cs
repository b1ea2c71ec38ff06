using System;

namespace PelmeRen.Core.Updates;

/// <summary>
/// Immutable snapshot of the updater state.
/// </summary>
public sealed record UpdateStatus(
    UpdateState State,
    string CurrentVersion,
    ReleaseInfo? Release = null,
    int Percent = 0,
    string? Error = null,
    DateTime? CheckedAtUtc = null)
{
    /// <summary>True when there is a newer build available; false otherwise.</summary>
    public bool HasUpdate =>
        State is UpdateState.UpdateAvailable or UpdateState.Downloading or UpdateState.Ready ||
        (State == UpdateState.Failed && Release is not null);

    /// <summary>Required = min_supported is known and the current version is below it.</summary>
    public bool Required =>
        HasUpdate &&
        Release?.MinSupported is { Length: > 0 } minSup &&
        UpdateService.CompareVersions(CurrentVersion, minSup) < 0;
}
