namespace PelmeRen.Core.Models;

/// <summary>A receiver that a transmitter connects to.</summary>
public sealed record PelmeRenDevice;

/// <summary>
/// Only two orientations; there is no upside-down or unknown value.
/// </summary>
public enum DeviceOrientation
{
    Portrait,
    Landscape
}

public enum CaptureMode
{
    FullScreen,
    Window,
    Rectangle
}
