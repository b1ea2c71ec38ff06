/*
 * Lists the session lifecycle states and the three stream-quality presets.
 */
namespace PelmeRen.Core.Models;

public enum SessionState
{
    Idle,
    Discovering,
    Connecting,
    Streaming,
    Paused,
    Disconnected,
    Error
}

public enum StreamQuality
{
    Balanced,
    LowLatency,
    HighQuality
}
