/*
 * Wraps the Windows Media Foundation H.264 decoder and encoder transforms for a stream of Annex B
 * access units. MediaFoundationHost starts Media Foundation once per process behind a lock and
 * creates each transform through COM from its class ID. It also holds the shared status codes,
 * ratio packing and start-code scanning. MfH264Decoder copies each access unit into a sample,
 * feeds it in, and drains each ready NV12 picture, converting it to BGRA and raising PictureReady
 * before Decode returns. MfH264Encoder converts each BGRA picture to NV12, feeds it in, drains the
 * H.264 bytes, and can put its stored sequence header ahead of an IDR. Both renegotiate the output
 * type when the transform signals a stream change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace PelmeRen.Media.Codecs;

/// <summary>
/// Shared Media Foundation scaffolding for the Windows H.264 decoder/encoder MFTs,
/// which are created directly from their class IDs.
/// </summary>
internal static class MediaFoundationHost
{
    /// <summary>
    /// Passed as the COM class context, so the transform is loaded into this process.
    /// </summary>
    private const uint ClsctxInprocServer = 1;

    [DllImport("ole32.dll", ExactSpelling = true, PreserveSig = true)]
    private static extern int CoCreateInstance(
        ref Guid clsid, nint outer, uint context, ref Guid iid, out nint instance);

    public static readonly Guid H264DecoderClsid = new("62CE7E72-4C71-4D20-B15D-452831A87D9D");
    public static readonly Guid H264EncoderClsid = new("6CA50344-051A-4DED-9779-A43305165E35");
    private static readonly Guid IidTransform = new("BF94C121-5B05-4E6F-8000-BA598961414D");

    /// <summary>
    /// Status codes compared against ProcessOutput results and exception result codes:
    /// NeedMoreInput ends a drain loop, StreamChange makes a drain renegotiate the output type, and
    /// NotAccepting makes ProcessInput be retried after a drain.
    /// </summary>
    public const int NeedMoreInput = unchecked((int)0xC00D6D72);
    public const int StreamChange = unchecked((int)0xC00D6D61);
    public const int NotAccepting = unchecked((int)0xC00D36B5);

    /// <summary>Releases the caller's sample and, when the MFT returned a different one, that one too.</summary>
    public static void ReleaseOutput(IMFSample? supplied, IMFSample? returned)
    {
        if (returned != null && supplied != null && returned != supplied)
            Marshal.AddRef(returned.NativePointer);
        if (returned != null && returned != supplied)
            returned.Dispose();
        supplied?.Dispose();
    }
    /// <summary>
    /// Gate and _started make MFStartup run at most once per process, even when transforms are
    /// created on several threads at once; a failed startup throws and leaves _started false, so
    /// the next call tries again.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _started;

    public static void EnsureStarted()
    {
        lock (Gate)
        {
            if (_started) return;
            MediaFactory.MFStartup(false).CheckError();
            _started = true;
        }
    }

    /// <summary>
    /// A failing HRESULT from CoCreateInstance becomes an exception before any wrapper is made
    /// around the returned pointer.
    /// </summary>
    public static IMFTransform CreateTransform(Guid clsid)
    {
        EnsureStarted();
        var iid = IidTransform;
        Marshal.ThrowExceptionForHR(CoCreateInstance(ref clsid, 0, ClsctxInprocServer, ref iid, out var instance));
        return new(instance);
    }

    /// <summary>Media Foundation packs ratios as high/low UINT32 in one UINT64 (MFSetAttributeSize).</summary>
    public static ulong Pack(int high, int low) => ((ulong)(uint)high << 32) | (uint)low;

    /// <summary>
    /// PelmeRen carries Annex B on the wire, so NAL units are identified by the
    /// byte-stream start codes the Windows MFTs work with. A three-byte code also
    /// terminates the previous unit, whose trailing zero octets are not payload.
    /// </summary>
    public static IEnumerable<(int Offset, int Length)> NalUnits(ReadOnlySpan<byte> data)
    {
        // The start stays -1 until the first start code, so bytes before it, such as the first
        // zero of a four-byte code, are never reported. Example: 00 00 00 01 67 AA 00 00 00 01 68
        // yields (4, 2) for 67 AA, with the zero before the second code trimmed, then (10, 1) for
        // 68.
        var units = new List<(int, int)>();
        int start = -1;
        for (int i = 0; i + 3 <= data.Length; i++)
        {
            if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 1)
                continue;
            if (start >= 0)
            {
                int end = i;
                while (end > start && data[end - 1] == 0) end--;
                units.Add((start, end - start));
            }
            start = i + 3;
            // Skips the rest of the start code; with the loop increment, the scan resumes at the
            // first payload byte.
            i += 2;
        }
        // The last unit runs to the end of the data untrimmed; a start code at the very end adds
        // nothing, and data without a start code gives an empty list.
        if (start >= 0 && start < data.Length) units.Add((start, data.Length - start));
        return units;
    }
}

/// <summary>
/// H.264 decoder MFT. Takes Annex B access units and delivers BGRA pictures
/// converted from its NV12 output.
/// </summary>
internal sealed class MfH264Decoder : IDisposable
{
    private const int OutputProvidesSamples = 0x100;

    /// <summary>Low-latency mode attribute.</summary>
    private static readonly Guid LowLatencyKey = new("9C27891A-ED7A-40E1-88E8-B22727A024EE");

    /// <summary>MF_MT_YUV_MATRIX; a value of 1 marks BT.709.</summary>
    private static readonly Guid YuvMatrixKey = new("3E23D450-2C75-4D25-A00E-B91670D12327");

    private IMFTransform? _mft;
    /// <summary>
    /// Geometry of the NV12 output type last selected: displayed size, luma row pitch in bytes, and
    /// the top-left corner of the displayed window inside the coded picture.
    /// </summary>
    private int _width, _height, _stride, _cropX, _cropY;
    private bool _bt709;
    private long _time;

    /// <summary>Picture columns/rows after cropping to the display aperture.</summary>
    public int Width => _width;
    public int Height => _height;

    /// <summary>(bgra, width, height) — already cropped to MF_MT_MINIMUM_DISPLAY_APERTURE.</summary>
    public event Action<byte[], int, int>? PictureReady;

    /// <summary>
    /// The input type is set before the output types are searched, and the streaming messages come
    /// only after both types are in place.
    /// </summary>
    public MfH264Decoder()
    {
        _mft = MediaFoundationHost.CreateTransform(MediaFoundationHost.H264DecoderClsid);
        _mft.Attributes.Set(LowLatencyKey, 1u);

        using var input = MediaFactory.MFCreateMediaType();
        input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
        input.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
        _mft.SetInputType(0, input, 0);

        SelectOutputType();
        _mft.ProcessMessage(TMessageType.NotifyBeginStreaming, 0);
        _mft.ProcessMessage(TMessageType.NotifyStartOfStream, 0);
    }

    /// <summary>
    /// Walks the offered output types by index until the decoder throws for an index past the end,
    /// and takes the first NV12 one. It runs at construction and again on every stream change, so
    /// the geometry fields describe the type last set.
    /// </summary>
    private void SelectOutputType()
    {
        for (int i = 0;; i++)
        {
            IMFMediaType candidate;
            try
            {
                candidate = _mft!.GetOutputAvailableType(0, i);
            }
            catch (SharpGenException)
            {
                // The offered types ran out without NV12.
                throw new InvalidOperationException("The Windows H.264 decoder offers no NV12 output.");
            }
            using (candidate)
            {
                if (candidate.GetGUID(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.NV12)
                    continue;
                _mft.SetOutputType(0, candidate, 0);
                ReadOutputGeometry(candidate);
                break;
            }
        }
    }

    private void ReadOutputGeometry(IMFMediaType type)
    {
        ulong frameSize = type.GetUInt64(MediaTypeAttributeKeys.FrameSize);
        // Inverse of MediaFoundationHost.Pack: the high 32 bits hold the width, the low 32 bits
        // the height.
        int codedWidth = (int)(frameSize >> 32), codedHeight = (int)(frameSize & 0xFFFF_FFFF);
        _width = codedWidth;
        _height = codedHeight;
        _cropX = _cropY = 0;

        // A macroblock-aligned picture can carry its real size as a display aperture.
        try
        {
            // The blob is read as an MFVideoArea: the integer parts of the X and Y offsets sit at
            // bytes 2 and 6, width and height at 8 and 12. Example: coded 1920x1088 with an
            // aperture of 1920x1080 at 0,0 gives Width 1920 and Height 1080. An aperture reaching
            // outside the coded picture is ignored; a missing one throws and is swallowed, keeping
            // the coded size.
            var aperture = type.GetBlob(MediaTypeAttributeKeys.MinimumDisplayAperture);
            if (aperture.Length >= 16)
            {
                _cropX = BitConverter.ToInt16(aperture, 2);
                _cropY = BitConverter.ToInt16(aperture, 6);
                int w = BitConverter.ToInt32(aperture, 8), h = BitConverter.ToInt32(aperture, 12);
                if (w > 0 && h > 0 && _cropX + w <= codedWidth && _cropY + h <= codedHeight)
                    (_width, _height) = (w, h);
                else
                    _cropX = _cropY = 0;
            }
        }
        catch { }

        // A negative default stride marks a bottom-up layout, so only its magnitude is used; a
        // missing or zero stride falls back to the coded width.
        try { _stride = Math.Abs((int)type.GetUInt32(MediaTypeAttributeKeys.DefaultStride)); }
        catch { _stride = 0; }
        if (_stride == 0) _stride = codedWidth;

        // Pictures without a matrix stamp are converted as BT.601.
        try { _bt709 = type.GetUInt32(YuvMatrixKey) == 1; }
        catch { _bt709 = false; }
    }

    /// <summary>Decodes one Annex B access unit. Pictures are delivered synchronously through <see cref="PictureReady"/>, in decode order.</summary>
    public void Decode(byte[] annexB)
    {
        if (_mft is null || annexB.Length == 0) return;

        using var buffer = MediaFactory.MFCreateMemoryBuffer(annexB.Length);
        buffer.Lock(out var destination, out _, out _);
        try { Marshal.Copy(annexB, 0, destination, annexB.Length); }
        finally { buffer.Unlock(); }
        buffer.CurrentLength = annexB.Length;

        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = _time;
        // 333,333 ticks of 100 ns are 1/30 s, used for every access unit whatever the real frame
        // rate.
        sample.SampleDuration = 333_333;   // 30 fps advisory
        _time += 333_333;

        // When input is refused, waiting pictures are drained and the same sample is offered once
        // more; a second refusal throws out of Decode.
        try { _mft.ProcessInput(0, sample, 0); }
        catch (SharpGenException e) when (e.ResultCode.Code == MediaFoundationHost.NotAccepting)
        {
            // Pending pictures must be drained before the decoder takes more input.
            Drain();
            _mft.ProcessInput(0, sample, 0);
        }
        Drain();
    }

    private void Drain()
    {
        // The loop ends only on NeedMoreInput, on a failure, which throws, or once the decoder is
        // disposed; a stream change selects the new output type and asks again.
        while (_mft is { } mft)
        {
            var info = mft.GetOutputStreamInfo(0);
            bool providesSamples = (info.Flags & OutputProvidesSamples) != 0;
            IMFSample? own = null;
            if (!providesSamples)
            {
                own = MediaFactory.MFCreateSample();
                // Example: stride 1920, height 1080 and cropY 0 give 1920 * 1096 * 3 / 2 =
                // 3,156,480 bytes, unless the decoder reports a larger size.
                using var outputBuffer = MediaFactory.MFCreateMemoryBuffer(Math.Max(info.Size, _stride * (_height + _cropY + 16) * 3 / 2));
                own.AddBuffer(outputBuffer);
            }

            var data = new OutputDataBuffer { StreamID = 0, Sample = own! };
            var result = mft.ProcessOutput(ProcessOutputFlags.None, 1, ref data, out _);
            var sample = data.Sample;
            try
            {
                if (result.Code == MediaFoundationHost.NeedMoreInput) return;
                if (result.Code == MediaFoundationHost.StreamChange) { SelectOutputType(); continue; }
                if (result.Failure)
                    throw new InvalidOperationException($"The Windows H.264 decoder failed (0x{result.Code:X8}).");

                if (sample != null) Convert(sample);
            }
            finally
            {
                // Releases the sample made here and any the decoder returned, on the early return
                // and stream change paths as well.
                MediaFoundationHost.ReleaseOutput(own, sample);
                data.Events?.Dispose();
            }
        }
    }

    /// <summary>
    /// Reused for every picture and reallocated only when the displayed size changes; PictureReady
    /// handlers get this same array, which the next picture overwrites, so a handler that keeps a
    /// picture must copy it.
    /// </summary>
    private byte[] _bgra = Array.Empty<byte>();

    private unsafe void Convert(IMFSample sample)
    {
        using var buffer = sample.ConvertToContiguousBuffer();
        buffer.Lock(out var source, out _, out var length);
        try
        {
            // The coded height is worked back from the buffer length, since NV12 takes stride *
            // rows * 3 / 2 bytes. Example: 3,133,440 bytes at stride 1920 give 3,133,440 * 2 /
            // 5760 = 1088 rows. A buffer too short for the display window is dropped without
            // raising PictureReady.
            int stride = _stride, codedHeight = length * 2 / (3 * stride);
            if (codedHeight < _cropY + _height) return;

            int output = _width * _height * 4;
            if (_bgra.Length != output) _bgra = new byte[output];

            byte* luma = (byte*)source;
            // The interleaved chroma plane begins right after stride * codedHeight luma bytes.
            byte* chroma = luma + (long)stride * codedHeight;
            Nv12Converter.ToBgra(luma, chroma, stride, _cropX, _cropY, _width, _height, _bgra, _bt709);
        }
        finally { buffer.Unlock(); }

        PictureReady?.Invoke(_bgra, _width, _height);
    }

    /// <summary>
    /// _mft is cleared first so later Decode and Drain calls return at once; end-of-stream and
    /// flush failures are swallowed so the transform is still released.
    /// </summary>
    public void Dispose()
    {
        var mft = _mft;
        _mft = null;
        if (mft is null) return;
        try { mft.ProcessMessage(TMessageType.NotifyEndOfStream, 0); } catch { }
        try { mft.ProcessMessage(TMessageType.CommandFlush, 0); } catch { }
        mft.Dispose();
    }
}

/// <summary>
/// H.264 encoder MFT. Takes BGRA pictures converted to NV12 and produces Annex B.
/// The output type carries MFVideoFormat_H264 as its subtype, and the MFT's
/// MF_MT_MPEG_SEQUENCE_HEADER is kept for repeating ahead of keyframes.
/// </summary>
internal sealed class MfH264Encoder : IDisposable
{
    private const int OutputProvidesSamples = 0x100;

    private ICodecApi? _codec;
    private IMFTransform? _mft;
    private readonly int _width, _height, _frameRate;
    private long _time;
    private readonly byte[] _nv12;
    /// <summary>
    /// Empty when the encoder offers no sequence header, in which case WithParameterSets returns
    /// output unchanged.
    /// </summary>
    private byte[] _sequenceHeader = Array.Empty<byte>();

    // ICodecAPI property GUIDs (codecapi.h).
    private static readonly Guid CodecLowLatency = new("9C27891A-ED7A-40E1-88E8-B22727A024EE");
    private static readonly Guid CodecRateControl = new("1C0608E9-370C-4710-8A58-CB6181C42423");
    private static readonly Guid CodecGopSize = new("95F31B26-95A4-41AA-9303-246A7FC6EEF1");
    private static readonly Guid CodecForceKeyFrame = new("398C1B98-8353-475A-9EF2-8F265D260345");

    public MfH264Encoder(int width, int height, int bitrate, int frameRate)
    {
        _width = width;
        _height = height;
        _frameRate = Math.Max(1, frameRate);
        // One NV12 picture reused for every frame; example: 640x480 gives 460,800 bytes.
        _nv12 = new byte[width * height * 3 / 2];

        _mft = MediaFoundationHost.CreateTransform(MediaFoundationHost.H264EncoderClsid);
        // The codec API is reached through the transform's COM object.
        if (Marshal.GetObjectForIUnknown(_mft.NativePointer) is ICodecApi codec)
        {
            _codec = codec;
            // Settings are best effort: SetCodec swallows failures, and without a codec API they
            // are skipped. The GOP length equals the frame rate, so one group of pictures covers
            // one second.
            SetCodec(codec, CodecRateControl, 0u);      // CBR
            SetCodec(codec, CodecLowLatency, true);
            SetCodec(codec, CodecGopSize, (uint)_frameRate);
        }

        using (var output = MediaFactory.MFCreateMediaType())
        {
            output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            output.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate);
            output.Set(MediaTypeAttributeKeys.FrameSize, MediaFoundationHost.Pack(width, height));
            output.Set(MediaTypeAttributeKeys.FrameRate, MediaFoundationHost.Pack(_frameRate, 1));
            output.Set(MediaTypeAttributeKeys.PixelAspectRatio, MediaFoundationHost.Pack(1, 1));
            output.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            output.Set(MediaTypeAttributeKeys.Mpeg2Profile, 66u);   // Baseline
            _mft.SetOutputType(0, output, 0);
        }

        using (var input = MediaFactory.MFCreateMediaType())
        {
            input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
            input.Set(MediaTypeAttributeKeys.FrameSize, MediaFoundationHost.Pack(width, height));
            input.Set(MediaTypeAttributeKeys.FrameRate, MediaFoundationHost.Pack(_frameRate, 1));
            input.Set(MediaTypeAttributeKeys.PixelAspectRatio, MediaFoundationHost.Pack(1, 1));
            input.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            _mft.SetInputType(0, input, 0);
        }

        // Read once, after both types are set; an absent attribute throws and is swallowed,
        // leaving the header empty.
        try
        {
            using var current = _mft.GetOutputCurrentType(0);
            _sequenceHeader = current.GetBlob(MediaTypeAttributeKeys.MpegSequenceHeader);
        }
        catch { }

        _mft.ProcessMessage(TMessageType.NotifyBeginStreaming, 0);
        _mft.ProcessMessage(TMessageType.NotifyStartOfStream, 0);
    }

    private static void SetCodec(ICodecApi codec, Guid api, object value)
    {
        try { codec.SetValue(ref api, ref value); } catch { }
    }

    /// <summary>Encodes one BGRA frame as NV12 and returns Annex B bytes, or null when the encoder buffered the input without producing output yet.</summary>
    public byte[]? Encode(byte[] bgra, bool keyFrame)
    {
        if (_mft is null) return null;
        // Source rows are taken width * 4 bytes apart, so the BGRA picture must be exactly width
        // by height with no row padding.
        Nv12Converter.FromBgra(bgra, _width, _height, _width * 4, _nv12);

        // The key frame request reaches the codec before this picture is fed in; without a codec
        // API it is skipped.
        if (keyFrame && _codec != null)
            SetCodec(_codec, CodecForceKeyFrame, 1u);

        using var buffer = MediaFactory.MFCreateMemoryBuffer(_nv12.Length);
        buffer.Lock(out var destination, out _, out _);
        try { Marshal.Copy(_nv12, 0, destination, _nv12.Length); }
        finally { buffer.Unlock(); }
        buffer.CurrentLength = _nv12.Length;

        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = _time;
        // Example: 30 fps gives 10,000,000 / 30 = 333,333 ticks of 100 ns; the dropped remainder
        // makes sample times lag real time slightly.
        long duration = 10_000_000L / _frameRate;
        sample.SampleDuration = duration;
        _time += duration;

        // Output drained to free the input slot is returned together with this picture's.
        byte[]? prior = null;
        try
        {
            _mft.ProcessInput(0, sample, 0);
        }
        catch (SharpGenException e) when (e.ResultCode.Code == MediaFoundationHost.NotAccepting)
        {
            // Output the encoder already held is drained into prior so the same sample can be
            // offered once more; a second refusal throws.
            prior = Drain();
            _mft.ProcessInput(0, sample, 0);
        }
        var current = Drain();
        // Null only when neither drain produced bytes; otherwise the earlier output comes first.
        return prior == null ? current : current == null ? prior : Concat(prior, current);
    }

    /// <summary>
    /// Joins every available output sample into one array until the encoder reports NeedMoreInput;
    /// null means nothing came out.
    /// </summary>
    private byte[]? Drain()
    {
        byte[]? accumulated = null;
        while (_mft is { } mft)
        {
            var info = mft.GetOutputStreamInfo(0);
            bool providesSamples = (info.Flags & OutputProvidesSamples) != 0;
            IMFSample? own = null;
            if (!providesSamples)
            {
                own = MediaFactory.MFCreateSample();
                // Example: at 640x480 the buffer holds at least 307,200 bytes, more if the encoder
                // reports a larger size.
                using var outputBuffer = MediaFactory.MFCreateMemoryBuffer(Math.Max(info.Size, _width * _height));
                own.AddBuffer(outputBuffer);
            }

            var data = new OutputDataBuffer { StreamID = 0, Sample = own! };
            var result = mft.ProcessOutput(ProcessOutputFlags.None, 1, ref data, out _);
            var sample = data.Sample;
            try
            {
                if (result.Code == MediaFoundationHost.NeedMoreInput) return accumulated;
                // A stream change takes the encoder's first offered output type, then asks again.
                if (result.Code == MediaFoundationHost.StreamChange)
                {
                    using var changed = mft.GetOutputAvailableType(0, 0);
                    mft.SetOutputType(0, changed, 0);
                    continue;
                }
                if (result.Failure)
                    throw new InvalidOperationException($"The Windows H.264 encoder failed (0x{result.Code:X8}).");
                // A success without a sample asks again.
                if (sample == null) continue;

                using var buffer = sample.ConvertToContiguousBuffer();
                buffer.Lock(out var source, out _, out var length);
                try
                {
                    var bytes = new byte[length];
                    Marshal.Copy(source, bytes, 0, length);
                    accumulated = accumulated == null ? bytes : Concat(accumulated, bytes);
                }
                finally { buffer.Unlock(); }
            }
            finally
            {
                // Releases both samples on every path, as in the decoder.
                MediaFoundationHost.ReleaseOutput(own, sample);
                data.Events?.Dispose();
            }
        }
        return accumulated;
    }

    /// <summary>
    /// A receiver cannot initialize its decoder on an IDR until it sees the
    /// codec configuration, so the MFT's sequence header is put ahead of an IDR
    /// that carries no SPS of its own.
    /// </summary>
    public byte[] WithParameterSets(byte[] encoded)
    {
        if (_sequenceHeader.Length == 0) return encoded;

        bool hasSps = false, hasIdr = false;
        foreach (var (offset, length) in MediaFoundationHost.NalUnits(encoded))
            if (length > 0)
            {
                // The NAL type is the low five bits of the first payload byte: 7 for SPS, 5 for an
                // IDR slice.
                int type = encoded[offset] & 0x1F;
                if (type == 7) hasSps = true;
                if (type == 5) hasIdr = true;
            }

        // Only output with an IDR and no SPS gets the header in front: an IDR alone becomes header
        // plus IDR, while output holding an SPS, or no IDR, is returned as is.
        return !hasIdr || hasSps ? encoded : Concat(_sequenceHeader, encoded);
    }

    private static byte[] Concat(byte[] a, byte[] b)
    {
        var joined = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, joined, 0, a.Length);
        Buffer.BlockCopy(b, 0, joined, a.Length, b.Length);
        return joined;
    }

    /// <summary>
    /// Same teardown as the decoder, except that the codec API wrapper is released before the
    /// transform.
    /// </summary>
    public void Dispose()
    {
        var mft = _mft;
        _mft = null;
        if (mft is null) return;
        try { mft.ProcessMessage(TMessageType.NotifyEndOfStream, 0); } catch { }
        try { mft.ProcessMessage(TMessageType.CommandFlush, 0); } catch { }
        if (_codec != null) Marshal.ReleaseComObject(_codec);
        _codec = null;
        mft.Dispose();
    }
}
