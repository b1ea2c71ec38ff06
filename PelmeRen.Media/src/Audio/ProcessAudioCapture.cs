using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace PelmeRen.Media.Audio
{
    /// <summary>
    /// Captures the audio that a process (and its child processes) is playing, using WASAPI
    /// per-process loopback: ActivateProcessLoopbackAsync(includingTargetProcessTree) hands back
    /// an AudioClient in loopback mode that delivers only the target's own audio - no other
    /// system sound, no microphone.
    /// </summary>
    public sealed class ProcessAudioCapture : IDisposable
    {
        /// <summary>
        /// Capture format - 44.1kHz/16-bit/stereo PCM, matching the renderer's defaults.
        /// </summary>
        public const int SampleRate = 44100;
        public const int Channels = 2;

        private AudioClient? _client;
        private CancellationTokenSource? _stop;
        private Task? _loop;
        private AutoResetEvent? _ready;

        /// <summary>Raw PCM16 stereo frames of the captured process's audio.</summary>
        public event Action<byte[]>? PcmAvailable;
        public event Action<string>? LogMessage;
        public bool IsRunning { get; private set; }

        public async Task<bool> StartAsync(uint processId)
        {
            if (IsRunning) return true;
            // IsRunning is set before the activation is awaited, so a second StartAsync during
            // startup returns early. A client left by a loop that ended on a failure is released.
            Dispose();
            IsRunning = true;
            try
            {
                _client = await AudioClient.ActivateProcessLoopbackAsync(
                    processId, ProcessLoopbackMode.IncludeTargetProcessTree);

                // AutoConvertPcm with SrcDefaultQuality lets the engine resample the mix to this
                // fixed format, so the stream always matches the renderer's defaults.
                var format = new WaveFormat(SampleRate, 16, Channels);
                _client.Initialize(
                    AudioClientShareMode.Shared,
                    AudioClientStreamFlags.Loopback
                        | AudioClientStreamFlags.EventCallback
                        | AudioClientStreamFlags.AutoConvertPcm
                        | AudioClientStreamFlags.SrcDefaultQuality,
                    0, 0, format, Guid.Empty);

                // With EventCallback the engine signals this event whenever a packet is ready; the
                // read loop blocks on it instead of polling.
                var ready = _ready = new AutoResetEvent(false);
                _client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());
                var capture = _client.AudioCaptureClient;
                _client.Start();

                _stop = new CancellationTokenSource();
                var token = _stop.Token;
                _loop = Task.Run(() => ReadLoop(capture, ready, token), token);
                LogMessage?.Invoke("[AudioCapture] Capturing PelmeRen's own sound output");
                return true;
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke($"[AudioCapture] Could not capture the app's sound output: {ex.Message}");
                // Cleans up a partly built client so a later StartAsync can retry from scratch.
                Dispose();
                return false;
            }
        }

        private void ReadLoop(AudioCaptureClient capture, AutoResetEvent ready, CancellationToken token)
        {
            const int bytesPerFrame = Channels * 2;
            while (!token.IsCancellationRequested)
            {
                // The 100ms timeout lets the loop notice cancellation even when the device stops
                // signalling.
                ready.WaitOne(100); // paced by the device's own event
                try
                {
                    while (capture.GetNextPacketSize() > 0)
                    {
                        IntPtr ptr = capture.GetBuffer(out int frames, out var flags);
                        // Each frame is Channels × 2 bytes, so 441 frames make 1,764 bytes. A
                        // fresh array per packet means handlers may keep it.
                        var pcm = new byte[frames * bytesPerFrame];
                        if ((flags & AudioClientBufferFlags.Silent) == 0)
                            Marshal.Copy(ptr, pcm, 0, pcm.Length);
                        // silent packets arrive as zeroed PCM - same downstream
                        capture.ReleaseBuffer(frames);
                        if (pcm.Length > 0)
                            PcmAvailable?.Invoke(pcm);
                    }
                }
                catch (Exception ex)
                {
                    if (!token.IsCancellationRequested)
                    {
                        LogMessage?.Invoke($"[AudioCapture] Capture stopped: {ex.Message}");
                        IsRunning = false;
                    }
                    break;
                }
            }
        }

        public void Dispose()
        {
            IsRunning = false;
            try { _stop?.Cancel(); } catch { }
            // Waits at most 500ms for the read loop; Stop and Dispose of the client follow even if
            // it has not finished.
            try { _loop?.Wait(500); } catch { }
            try { _client?.Stop(); } catch { }
            try { _client?.Dispose(); } catch { }
            _client = null;
            _ready?.Dispose();
            _ready = null;
            _stop?.Dispose();
            _stop = null;
            _loop = null;
        }
    }
}
