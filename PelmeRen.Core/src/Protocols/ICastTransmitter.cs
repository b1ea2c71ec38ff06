/*
 * Contract for a sender on one protocol: connect to a device with an optional PIN, then push video
 * NAL units with a key-frame flag and a microsecond timestamp, and PCM audio with its rate and
 * channels. Telemetry and disconnection arrive as events.
 */
using PelmeRen.Core.Models;

namespace PelmeRen.Core.Protocols;

public interface ICastTransmitter : IDisposable
{
    CastProtocolType Protocol { get; }
    bool IsConnected { get; }
    bool IsStreaming { get; }
    event Action<SessionMetrics>? TelemetryUpdated;
    event Action? Disconnected;
    event Action<string>? LogMessage;
    Task<bool> ConnectAsync(PelmeRenDevice target, string? pin = null, CancellationToken ct = default);
    Task SendVideoFrameAsync(byte[] nalUnit, bool isKeyFrame, ulong timestampUs);
    Task SendAudioSampleAsync(byte[] pcmData, int sampleRate, int channels);
    Task DisconnectAsync();
}
