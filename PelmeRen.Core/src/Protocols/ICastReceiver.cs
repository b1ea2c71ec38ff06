/*
 * Contract for a receiver of one cast protocol that listens on Port, is started and stopped
 * asynchronously, and reports video, audio, client connections, PINs and log text through events.
 */
using PelmeRen.Core.Models;

namespace PelmeRen.Core.Protocols;

public interface ICastReceiver : IDisposable
{
    CastProtocolType Protocol { get; }
    bool IsRunning { get; }
    event Action<byte[], ushort, bool>? VideoFrameReceived;
    event Action<byte[], int, int>? AudioPcmReceived;
    event Action<string>? ClientConnected;
    event Action? ClientDisconnected;
    event Action<string>? PinGenerated;
    event Action<string>? LogMessage;
    Task StartAsync(CancellationToken ct = default);
    Task StopAsync();
    int Port { get; }
}
