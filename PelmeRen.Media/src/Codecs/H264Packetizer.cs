using System;
using PelmeRen.Media;

namespace PelmeRen.Media.Codecs;

/// <summary>
/// Produces the Annex B H.264 stream PelmeRen transports. Encoding is delegated
/// to the Windows Media Foundation H.264 MFT.
///
/// Encoding and disposal serialize on a lock — the encoder must never run on two threads.
/// </summary>
public class H264Packetizer : IDisposable
{
    /// <summary>Target bit rate in bits per second, read for each picture.</summary>
    public int BitrateBps { get; set; } = 6_000_000;
    /// <summary>
    /// Read together with BitrateBps for each picture; a change from the value the encoder was
    /// built with rebuilds the encoder. Values below 1 are treated as 1 for timing and keyframe
    /// spacing.
    /// </summary>
    public int FrameRate { get; set; } = 30;

    public event Action<string>? LogMessage;

    private readonly object _lock = new();
    private MfH264Encoder? _encoder;
    private int _width;
    private int _height;
    /// <summary>
    /// Advances by whole milliseconds per picture; the remainder of 1000 / FrameRate is carried, so
    /// at 30 fps it moves 33, 33, 34 and keeps in step with the clock.
    /// </summary>
    private ulong _pts;
    private int _ptsRemainder;
    private bool _disposed;
    private int _encodedBitrate;
    private int _encodedFrameRate;
    private int _frameIndex;
    /// <summary>
    /// Set once and never cleared, so only the first start or encode failure is logged; later
    /// failures return null silently.
    /// </summary>
    private bool _failureLogged;
    /// <summary>
    /// Counts empty outputs only while under three; the log is limited to the first three pictures
    /// the encoder buffered.
    /// </summary>
    private int _pictures;
    private bool _firstOutput = true;

    /// <summary>Encodes one BGRA picture into one Annex B access unit.</summary>
    public byte[]? EncodeFrame(byte[] bgraBytes, int width, int height, out bool isKeyframe)
    {
        isKeyframe = false;
        if (bgraBytes == null || bgraBytes.Length == 0 || width <= 0 || height <= 0)
            return null;

        lock (_lock)
        {
            if (_disposed) return null;
            // The encoder works on even dimensions only.
            int w = (width / 2) * 2, h = (height / 2) * 2;
            // Any change of even size, bit rate or frame rate rebuilds the encoder from scratch,
            // which also restarts its keyframe cadence inside the MFT.
            if (_encoder == null || _width != w || _height != h
                || _encodedBitrate != BitrateBps || _encodedFrameRate != FrameRate)
            {
                _encoder?.Dispose();
                _encoder = null;
                try
                {
                    _encoder = new MfH264Encoder(w, h, BitrateBps, FrameRate);
                }
                catch (Exception ex)
                {
                    if (!_failureLogged)
                        LogMessage?.Invoke($"[H264Encoder] Could not start the Windows H.264 encoder ({w}x{h}, "
                            + $"{FrameRate} fps): {ex.Message}");
                    // A failed start leaves _encoder null, so the next call tries to build it
                    // again.
                    _failureLogged = true;
                    return null;
                }
                _encodedBitrate = BitrateBps;
                _encodedFrameRate = FrameRate;
                _width = w;
                _height = h;
            }

            // Example: FrameRate 30 adds 33 and carries 10, so every third picture adds 34.
            _ptsRemainder += 1000;
            _pts += (ulong)(_ptsRemainder / Math.Max(1, FrameRate));
            _ptsRemainder %= Math.Max(1, FrameRate);
            // Counts from 1, so with FrameRate 30 pictures 1, 31, 61 and so on get a forced IDR;
            // with FrameRate 1 every index % 1 is 0 and none is forced here.
            _frameIndex++;

            // One forced IDR a second lets a receiver that joins late sync up.
            bool forceKeyFrame = _frameIndex % Math.Max(1, FrameRate) == 1;

            var frame = bgraBytes;
            // Odd dimensions drop the last column or row; Crop keeps only the top-left w x h
            // pixels.
            if (w != width || h != height)
                frame = Crop(bgraBytes, width, w, h);

            byte[]? encoded;
            try
            {
                encoded = _encoder.Encode(frame, forceKeyFrame);
            }
            catch (Exception ex)
            {
                if (!_failureLogged)
                    LogMessage?.Invoke($"[H264Encoder] Encoding failed ({w}x{h}): {ex.Message}");
                _failureLogged = true;
                return null;
            }
            if (encoded == null || encoded.Length == 0)
            {
                if (_pictures++ < 3)
                    LogMessage?.Invoke($"[H264Encoder] No output yet for picture {_pictures} ({w}x{h})");
                return null;
            }
            // Logs once per packetizer, not once per rebuilt encoder.
            if (_firstOutput)
            {
                _firstOutput = false;
                LogMessage?.Invoke($"[H264Encoder] Windows H.264 encoder running: {w}x{h}, "
                    + $"{FrameRate} fps, {BitrateBps / 1000} kbit/s");
            }
            // A decoder joining at an IDR needs the codec configuration first.
            encoded = _encoder.WithParameterSets(encoded);
            // Computed after the sequence header is prepended, so a prefixed SPS alone marks the
            // unit as a keyframe.
            isKeyframe = IsKeyframe(encoded);
            return encoded;
        }
    }

    /// <summary>
    /// Assumes the source is tightly packed at sourceWidth * 4 bytes per row. Example: 101 x 51
    /// source to 100 x 50 copies 400 bytes from every 404-byte row.
    /// </summary>
    private static byte[] Crop(byte[] bgra, int sourceWidth, int width, int height)
    {
        var output = new byte[width * height * 4];
        for (int row = 0; row < height; row++)
            Buffer.BlockCopy(bgra, row * sourceWidth * 4, output, row * width * 4, width * 4);
        return output;
    }

    /// <summary>
    /// True when the Annex B access unit holds an SPS (7) or an IDR (5) NAL unit
    /// behind a four-byte start code — either lets a receiving decoder start.
    /// </summary>
    public static bool IsKeyframe(byte[] nalData)
    {
        if (nalData == null || nalData.Length < 5) return false;
        // Only four-byte start codes are recognised; a NAL behind a three-byte code is not
        // inspected.
        for (int i = 0; i <= nalData.Length - 5; i++)
        {
            if (nalData[i] == 0 && nalData[i + 1] == 0 && nalData[i + 2] == 0 && nalData[i + 3] == 1)
            {
                byte type = (byte)(nalData[i + 4] & 0x1F);
                if (type == 5 || type == 7) return true;
            }
        }
        return false;
    }

    public ulong CurrentPts => _pts;

    /// <summary>
    /// Takes the lock so disposal cannot release the encoder while EncodeFrame is using it.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            _encoder?.Dispose();
            _encoder = null;
        }
    }
}
