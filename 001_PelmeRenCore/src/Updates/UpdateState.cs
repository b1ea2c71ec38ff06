namespace PelmeRen.Core.Updates;

/// <summary>
/// Idle is the zero value, so an unset state reads as Idle.
/// </summary>
public enum UpdateState
{
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Ready,
    Failed
}
