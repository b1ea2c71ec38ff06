using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace PelmeRen.Media.Audio
{
    /// <summary>
    /// A real-time audio playback engine using NAudio WASAPI and BufferedWaveProvider.
    /// Decouples audio decoding from audio rendering.
    /// Supports programmatic output device selection using device Endpoint string ID.
    /// </summary>
    public class AudioPlaybackEngine : IDisposable
    {
        private IWavePlayer? _outputDevice;
        private BufferedWaveProvider? _waveProvider;
        private readonly WaveFormat _waveFormat;
        private bool _isPlaying = false;
        private float _volume = 1.0f;
        private bool _isMuted = false;
        private readonly object _lock = new();

        /// <summary>
        /// Gets or sets the target output device ID. Empty string/null selects the system default audio endpoint.
        /// </summary>
        public string? TargetDeviceId { get; set; }

        /// <summary>
        /// Enumerates and gets the list of currently available audio playback devices supported by WASAPI.
        /// </summary>
        public static List<(string Id, string Name)> GetAvailableOutputDevices()
        {
            var devices = new List<(string Id, string Name)>();
            // Enumeration failures yield an empty list rather than an exception, so callers cannot
            // tell no devices from an error.
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                var endPoints = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
                foreach (var dev in endPoints)
                {
                    devices.Add((dev.ID, dev.FriendlyName));
                }
            }
            catch { }
            return devices;
        }

        /// <summary>
        /// Dynamically changes the target playback device, reinitializing the sound output pipe.
        /// </summary>
        public void SetOutputDevice(string? deviceId)
        {
            lock (_lock)
            {
                TargetDeviceId = deviceId;
                // Stop and Start take the same lock again; C# monitors are re-entrant, so this
                // nested call does not deadlock. Playback restarts with an empty buffer.
                if (_isPlaying)
                {
                    Stop();
                    Start();
                }
            }
        }

        /// <summary>
        /// Initializes the audio playback engine with the stream's native PCM parameters.
        /// </summary>
        /// <param name="sampleRate">Sample rate in Hz (e.g. 44,100 Hz).</param>
        /// <param name="channels">Number of channels (e.g. 2 for stereo).</param>
        /// <param name="bitsPerSample">Bit depth (e.g. 16-bit).</param>
        public AudioPlaybackEngine(int sampleRate = 44100, int channels = 2, int bitsPerSample = 16)
        {
            _waveFormat = new WaveFormat(sampleRate, bitsPerSample, channels);
        }

        /// <summary>
        /// Logging delegate for telemetry diagnostics.
        /// </summary>
        public event Action<string>? LogMessage;

        /// <summary>
        /// Starts the WASAPI audio rendering engine.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_isPlaying) return;

                MMDevice? targetDevice = null;
                WasapiOut? output = null;
                try
                {
                    // The provider holds at most 2 seconds; with overflow discarding on,
                    // AddSamples drops data instead of throwing when a producer outruns playback.
                    _waveProvider = new BufferedWaveProvider(_waveFormat, TimeSpan.FromSeconds(2))
                    {
                        DiscardOnBufferOverflow = true // Discard old samples if buffer is full to prevent accumulating latency
                    };

                    // Any lookup failure leaves targetDevice null, so an unknown or unplugged ID
                    // quietly falls back to the default endpoint.
                    if (!string.IsNullOrEmpty(TargetDeviceId))
                    {
                        try
                        {
                            using var enumerator = new MMDeviceEnumerator();
                            targetDevice = enumerator.GetDevice(TargetDeviceId);
                        }
                        catch { }
                    }

                    if (targetDevice != null)
                    {
                        // false disables event sync; 50 is the requested latency in milliseconds,
                        // the same as the default-device branch.
                        output = new WasapiOut(targetDevice, AudioClientShareMode.Shared, false, 50);
                        LogMessage?.Invoke($"[AudioPlayback] WASAPI audio output initialized to '{targetDevice.FriendlyName}' ({_waveFormat.SampleRate}Hz, {_waveFormat.Channels}ch).");
                    }
                    else
                    {
                        // Initialize WasapiOut in Shared mode with 50ms latency
                        output = new WasapiOut(AudioClientShareMode.Shared, 50);
                        LogMessage?.Invoke($"[AudioPlayback] WASAPI default audio output initialized ({_waveFormat.SampleRate}Hz, {_waveFormat.Channels}ch).");
                    }

                    output.Init(_waveProvider);
                    _outputDevice = output;
                    // Reapplies the stored mute and volume, since each Start builds a fresh output
                    // that would otherwise play at its own level.
                    _outputDevice.Volume = _isMuted ? 0f : _volume;
                    _outputDevice.Play();
                    _isPlaying = true;
                    LogMessage?.Invoke("[AudioPlayback] Real-time audio playback started.");
                }
                catch (Exception ex)
                {
                    // The output and device that failed to start are released.
                    output?.Dispose();
                    targetDevice?.Dispose();
                    _outputDevice = null;
                    LogMessage?.Invoke($"[AudioPlayback] Failed to start audio playback: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Feeds raw PCM16 audio samples to the native audio renderer.
        /// </summary>
        public void PlayPcm(byte[] pcmData, int offset, int count)
        {
            // Reads _waveProvider once without the lock; a concurrent Stop clears and drops it,
            // so samples added to the old provider are never played.
            var provider = _waveProvider;
            if (!_isPlaying || provider == null || count <= 0) return;

            // If CPU scheduling delay causes buffer to grow too large (> 400ms), clear it to restore real-time sync instantly
            if (provider.BufferedDuration > TimeSpan.FromMilliseconds(400))
            {
                provider.ClearBuffer();
            }

            provider.AddSamples(pcmData, offset, count);
        }

        /// <summary>
        /// Clears buffered audio samples (e.g. upon seek or track skip).
        /// </summary>
        public void ClearBuffer()
        {
            _waveProvider?.ClearBuffer();
        }

        /// <summary>
        /// Gets or sets the playback volume (0.0 to 1.0).
        /// </summary>
        public float Volume
        {
            get => _volume;
            set
            {
                // Out-of-range values are clamped, so setting 1.5 stores 1.0. Only the stored
                // value changes if no output exists yet; Start applies it later.
                _volume = Math.Clamp(value, 0f, 1f);
                if (_outputDevice != null)
                {
                    _outputDevice.Volume = _isMuted ? 0f : _volume;
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the playback is muted.
        /// </summary>
        public bool IsMuted
        {
            get => _isMuted;
            set
            {
                _isMuted = value;
                if (_outputDevice != null)
                {
                    _outputDevice.Volume = _isMuted ? 0f : _volume;
                }
            }
        }

        /// <summary>
        /// Gets whether the playback engine is currently running.
        /// </summary>
        public bool IsPlaying => _isPlaying;

        /// <summary>
        /// Stops playback and releases the WASAPI device resources.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                // Makes Stop idempotent, so Dispose after Stop and repeated Dispose calls do
                // nothing.
                if (!_isPlaying) return;

                try
                {
                    _outputDevice?.Stop();
                    _outputDevice?.Dispose();
                    _outputDevice = null;
                    // Clearing before dropping the reference is what makes queued samples
                    // unplayable even if PlayPcm still holds the old provider.
                    _waveProvider?.ClearBuffer();
                    _waveProvider = null;
                    _isPlaying = false;
                    LogMessage?.Invoke("[AudioPlayback] Audio playback stopped.");
                }
                catch (Exception ex)
                {
                    LogMessage?.Invoke($"[AudioPlayback] Error stopping audio: {ex.Message}");
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
