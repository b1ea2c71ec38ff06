namespace PelmeRen.Core.Models;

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
