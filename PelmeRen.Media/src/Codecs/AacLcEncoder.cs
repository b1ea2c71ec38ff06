using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace PelmeRen.Media.Codecs;

/// <summary>AAC-LC encoder backed by the Windows Media Foundation encoder transform. The platform
/// ships the codec, so PelmeRen gains no dependency and needs no software codec. Each
/// <see cref="Encode"/> returns one raw AAC access unit, and <see cref="AudioSpecificConfig"/> is the
/// <c>MF_MT_USER_DATA</c> a decoder consumes.</summary>
public sealed class AacLcEncoder : IDisposable
{
    // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES: the encoder allocates output samples itself, so we pass none.
    private const int OutputProvidesSamples = 0x100;

    // Sample rates the Windows AAC encoder MFT accepts.
    private static readonly int[] SampleRates = { 96000, 88200, 64000, 48000, 44100, 32000,
                                                  24000, 22050, 16000, 12000, 11025, 8000 };
    // Per-second byte budgets; a requested bitrate is matched to the nearest of these.
    private static readonly int[] SupportedBytesPerSecond = { 12000, 16000, 20000, 24000 };
    /// <summary>
    /// Class id of the Windows AAC encoder transform, used when the instance is created.
    /// </summary>
    private static readonly Guid AacEncoderClsid = new("93AF0C51-2275-45D2-A35B-F2BA21CAED00");
    /// <summary>
    /// Media subtype GUID that identifies AAC for the encoder's output type.
    /// </summary>
    private static readonly Guid AacSubtype = new("00001610-0000-0010-8000-00AA00389B71");

    /// <summary>
    /// Access units the encoder has produced but not yet returned; Encode and Flush hand back one
    /// per call, oldest first.
    /// </summary>
    private readonly Queue<byte[]> _ready = new();
    private IMFTransform? _mft;
    /// <summary>
    /// Running presentation time in 100 ns units, advanced by each frame's duration so sample times
    /// stay contiguous.
    /// </summary>
    private long _time;
    /// <summary>
    /// Set once the drain command has been sent, so repeated Flush calls only empty the queue.
    /// </summary>
    private bool _drained;

    private AacLcEncoder(IMFTransform mft, byte[] asc, int sampleRate, int channels)
    {
        _mft = mft;
        AudioSpecificConfig = asc;
        SampleRate = sampleRate;
        Channels = channels;
    }

    /// <summary>Creates the encoder for interleaved 16-bit PCM at one of the supported sample rates;
    /// the bitrate is matched to the nearest byte budget the transform accepts.</summary>
    public static AacLcEncoder Create(int sampleRate, int channels, int bitrate)
    {
        // The position in SampleRates is the MPEG-4 sampling-frequency index.
        var frequencyIndex = Array.IndexOf(SampleRates, sampleRate);
        if (frequencyIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate, "AAC-LC does not support this sample rate.");
        var bytesPerSecond = SupportedBytesPerSecond.MinBy(b => Math.Abs(b - bitrate / 8));

        var mft = MediaFoundationHost.CreateTransform(AacEncoderClsid);
        try
        {
            // The output type is set before the input type, as the transform requires.
            using (var output = MediaFactory.MFCreateMediaType())
            {
                output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                output.Set(MediaTypeAttributeKeys.Subtype, AacSubtype);
                output.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                output.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)sampleRate);
                output.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)channels);
                output.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)bytesPerSecond);
                mft.SetOutputType(0, output, 0);
            }
            using (var input = MediaFactory.MFCreateMediaType())
            {
                input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                input.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
                input.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                input.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)sampleRate);
                input.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)channels);
                input.Set(MediaTypeAttributeKeys.AudioBlockAlignment, (uint)(channels * 2));
                input.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(sampleRate * channels * 2));
                mft.SetInputType(0, input, 0);
            }
            mft.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
            mft.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);
        }
        catch
        {
            mft.Dispose();
            throw;
        }

        // AudioSpecificConfig: object type 2 (AAC-LC) in 5 bits, the frequency index in 4, the
        // channel count in 4, then three zero bits.
        var asc = new[] { (byte)((2 << 3) | (frequencyIndex >> 1)), (byte)(((frequencyIndex & 1) << 7) | (channels << 3)) };
        return new AacLcEncoder(mft, asc, sampleRate, channels);
    }

    /// <summary>The two-byte AudioSpecificConfig that the Windows decoder consumes as MF_MT_USER_DATA.</summary>
    public byte[] AudioSpecificConfig { get; }
    /// <summary>Samples per channel per AAC-LC access unit (1024).</summary>
    public int FrameLength => 1024;
    /// <summary>Priming delay in samples per channel (1024).</summary>
    public int Delay => 1024;
    public int SampleRate { get; }
    public int Channels { get; }

    /// <summary>Encodes one interleaved PCM frame into one raw AAC access unit, or null while the
    /// encoder primes on its first input.</summary>
    public byte[]? Encode(short[] frame)
    {
        // After Dispose the encoder is gone, and every call returns null.
        if (_mft is null) return null;
        // Two bytes per 16-bit sample; the frame is interleaved, so its length counts all
        // channels.
        var bytes = frame.Length * 2;
        using var buffer = MediaFactory.MFCreateMemoryBuffer(bytes);
        buffer.Lock(out nint ptr, out _, out _);
        try { Marshal.Copy(frame, 0, ptr, frame.Length); }
        finally { buffer.Unlock(); }
        // The buffer's valid length must be set explicitly, or the encoder sees an empty buffer.
        buffer.CurrentLength = bytes;
        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = _time;
        // Example: a stereo frame of 2048 shorts at 44100 Hz is 1024 samples per channel, so
        // 10,000,000 × 1024 / 44100 = 232,199 units (about 23.2 ms), truncated.
        var duration = 10_000_000L * (frame.Length / Channels) / SampleRate;   // 100 ns units
        sample.SampleDuration = duration;
        _time += duration;
        // The encoder refuses input while output is pending — collect it, then retry.
        try { _mft.ProcessInput(0, sample, 0); }
        catch (SharpGen.Runtime.SharpGenException e) when (e.ResultCode.Code == MediaFoundationHost.NotAccepting)
        {
            // Pending output is moved into the queue first, so the retry can be accepted. A second
            // refusal is not caught and propagates.
            Collect();
            _mft.ProcessInput(0, sample, 0);
        }
        Collect();
        // Only one unit is returned per call. If a call yields more than one, the extra units stay
        // queued and come back on later calls.
        return _ready.Count > 0 ? _ready.Dequeue() : null;
    }

    /// <summary>Drains the encoder at end-of-stream, returning any final access unit (or null).</summary>
    public byte[]? Flush()
    {
        if (_mft is null) return null;
        if (!_drained)
        {
            _drained = true;
            // Drain makes the encoder emit what it still holds. It is sent only once, and no more
            // input is taken after it.
            _mft.ProcessMessage(TMessageType.CommandDrain, UIntPtr.Zero);
            Collect();
        }
        // Drain may queue several units. Each Flush call returns one of them, so callers loop
        // until it returns null.
        return _ready.Count > 0 ? _ready.Dequeue() : null;
    }

    private void Collect()
    {
        // Pulls output until the encoder reports it needs more input. Any other failure throws.
        while (_mft is not null)
        {
            var info = _mft.GetOutputStreamInfo(0);
            // The output stream info decides who allocates the output: the encoder itself, or this
            // loop, which then supplies a sample.
            var providesSamples = (info.Flags & OutputProvidesSamples) != 0;
            IMFSample? provided = null;
            if (!providesSamples)
            {
                provided = MediaFactory.MFCreateSample();
                // At least 8 KB is allocated, so a buffer-size hint of zero still leaves room for
                // an access unit.
                using var outBuffer = MediaFactory.MFCreateMemoryBuffer(Math.Max(info.Size, 8192));
                provided.AddBuffer(outBuffer);
            }
            var streams = new OutputDataBuffer { StreamID = 0, Sample = provided };
            var result = _mft.ProcessOutput(ProcessOutputFlags.None, 1, ref streams, out _);
            var produced = streams.Sample;   // the encoder may swap in its own — capture it before disposing the rest
            try
            {
                // Needing more input is the normal end of a pull, not an error.
                if (result.Code == MediaFoundationHost.NeedMoreInput) break;
                if (result.Failure)
                    throw new InvalidOperationException($"The Windows AAC encoder failed (0x{result.Code:X8}).");
                // A successful call with no sample is still pulled again, until the encoder asks
                // for input.
                if (produced is null) continue;
                using var contiguous = produced.ConvertToContiguousBuffer();
                contiguous.Lock(out nint ptr, out _, out int length);
                try
                {
                    var bytes = new byte[length];
                    Marshal.Copy(ptr, bytes, 0, length);
                    // Empty outputs are discarded, so the queue only ever holds non-empty access
                    // units.
                    if (length > 0) _ready.Enqueue(bytes);
                }
                finally { contiguous.Unlock(); }
            }
            finally
            {
                // Both the sample this loop supplied and the one the encoder returned are
                // released, even when the loop breaks or throws.
                MediaFoundationHost.ReleaseOutput(provided, produced);
                streams.Events?.Dispose();
            }
        }
    }

    public void Dispose()
    {
        // The field is cleared before the transform is disposed, so every later call sees null and
        // returns early.
        var mft = _mft;
        _mft = null;
        mft?.Dispose();
    }
}
