/*
 * Turns incoming video packets into frozen WPF bitmaps raised through FrameReady, and reports
 * packet rate and bitrate about once a second through TelemetryUpdated. ProcessNalUnit counts each
 * packet, then under _decoderLock sends parameter-set records to HandleSpsPps and everything else
 * to HandleVideoSlice. HandleVideoSlice shows JPEG or PNG payloads directly and feeds H.264 to the
 * Windows decoder as Annex-B. Decoded BGRA pictures come back through OnPictureReady. The last SPS
 * and PPS seen are kept so they can be fed ahead of a keyframe that lacks them, and Dispose takes
 * the same lock so the decoder is not released during a decode.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Diagnostics;
using PelmeRen.Core.Models;

namespace PelmeRen.Media.Codecs;

public class H264DecoderEngine : IDisposable
{
    private bool _isDisposed;
    /// <summary>
    /// Counts each accepted packet before decoding, not the pictures produced.
    /// </summary>
    private long _framesDecoded = 0;
    private int _secondFrameCount;
    private double _currentFps;
    private double _currentBitrateMbps;
    private long _secondBytes;
    private readonly Stopwatch _fpsStopwatch = new();
    /// <summary>
    /// The frame rate and the bitrate are both measured over the interval timed by this stopwatch,
    /// which restarts once it passes one second.
    /// </summary>
    private readonly Stopwatch _bitrateStopwatch = new();

    public double CurrentFps => _currentFps;
    public double CurrentBitrateMbps => _currentBitrateMbps;
    public long TotalFramesDecoded => _framesDecoded;
    public byte[]? LastSps { get; private set; }
    public byte[]? LastPps { get; private set; }

    public event Action<BitmapSource>? FrameReady;
    public event Action<SessionMetrics>? TelemetryUpdated;
    public event Action<string>? LogMessage;

    /// <summary>
    /// Guards the creation of _h264Decoder, every Decode call on it, and its disposal.
    /// </summary>
    private readonly object _decoderLock = new();
    /// <summary>The Windows H.264 decoder.</summary>
    private MfH264Decoder? _h264Decoder;
    /// <summary>Decoded frame width in pixels, updated from each decoded picture.</summary>
    public int OutputWidth { get; private set; } = 1920;
    /// <summary>
    /// Both stay at 1920x1080 until the first decoded picture or still image sets them.
    /// </summary>
    public int OutputHeight { get; private set; } = 1080;

    public H264DecoderEngine()
    {
        _fpsStopwatch.Start();
        _bitrateStopwatch.Start();
        InitDecoder();
    }

    private void InitDecoder()
    {
        lock (_decoderLock)
        {
            try
            {
                // Any previous decoder is disposed first; if creation throws, _h264Decoder stays
                // null and the next packet tries again.
                _h264Decoder?.Dispose();
                _h264Decoder = null;
                // H.264: Windows' own decoder — no codec software to ship.
                var decoder = new MfH264Decoder();
                decoder.PictureReady += OnPictureReady;
                _h264Decoder = decoder;
                LogMessage?.Invoke("[H264Decoder] Windows H.264 decoder initialized");
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke($"[H264Decoder] Failed to initialize the Windows H.264 decoder: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Payload type 0 means parameter sets are found only by their header bytes.
    /// </summary>
    public void ProcessNalUnit(byte[] nalData, ulong timestamp, bool isKeyframe) =>
        ProcessNalUnit(nalData, timestamp, 0, isKeyframe);

    public void ProcessNalUnit(byte[] data, ulong timestamp, ushort payloadType, bool isKeyframe)
    {
        // Null, empty and post-dispose packets are dropped without being counted.
        if (_isDisposed || data == null || data.Length == 0) return;

        _framesDecoded++;
        _secondFrameCount++;
        _secondBytes += data.Length;

        // For example, 45 packets and 6,000,000 bytes over 1000 ms give 45 fps and
        // 6,000,000*8/1,000,000 = 48 Mbps; the latency figure is 15 ms above 45 fps and 25 ms
        // otherwise.
        if (_bitrateStopwatch.ElapsedMilliseconds >= 1000)
        {
            _currentFps = (_secondFrameCount * 1000.0) / _bitrateStopwatch.ElapsedMilliseconds;
            _currentBitrateMbps = (_secondBytes * 8.0) / (_bitrateStopwatch.ElapsedMilliseconds * 1000.0);
            _secondFrameCount = 0;
            _secondBytes = 0;
            _bitrateStopwatch.Restart();
            
            // Raised on the calling thread, outside the decoder lock, before this packet is
            // decoded.
            TelemetryUpdated?.Invoke(new SessionMetrics
            {
                Fps = _currentFps,
                BitrateMbps = _currentBitrateMbps,
                LatencyMs = Math.Max(8, 25 - (_currentFps > 45 ? 10 : 0)),
                FramesReceived = _framesDecoded,
                Width = OutputWidth,
                Height = OutputHeight,
                Codec = "H.264 (Windows)"
            });
        }

        lock (_decoderLock)
        {
            // Checked again under the lock, so a Dispose that ran since the check above is seen.
            if (_isDisposed) return;
            if (_h264Decoder == null)
            {
                InitDecoder();
                if (_h264Decoder == null) return;
            }

            try
            {
                // Parameter sets arrive as their own packet (payload type 1) or as a decoder
                // configuration record recognised by its header bytes.
                if (payloadType == 1 ||
                    (data.Length >= 8 && data[0] == 0x01 && (data[4] & 0xFC) == 0xFC && (data[5] & 0xE0) == 0xE0))
                {
                    HandleSpsPps(data);
                    return;
                }

                HandleVideoSlice(data, isKeyframe);
            }
            catch (Exception ex)
            {
                // The error is logged and the packet skipped; the decoder is kept for the next
                // packet.
                LogMessage?.Invoke($"[H264Decoder] Error decoding packet #{_framesDecoded}: {ex}");
            }
        }
    }

    /// <summary>Feeds a parameter-set record to the decoder: a six-byte header, then
    /// uint16 sps-len | sps | one byte | uint16 pps-len | pps.</summary>
    private void HandleSpsPps(byte[] payload)
    {
        // Only one SPS and one PPS are taken. With a 20-byte SPS, its bytes are 8 to 27, the PPS
        // length sits at 29 and 30, and the PPS starts at 31; a record too short for these returns
        // without touching LastSps or LastPps.
        if (payload.Length < 8) return;
        try
        {
            int spsLen = (payload[6] << 8) | payload[7];
            if (8 + spsLen >= payload.Length) return;

            int offset = 8 + spsLen;
            int ppsLen = (payload[offset + 1] << 8) | payload[offset + 2];
            if (offset + 3 + ppsLen > payload.Length) return;

            var sps = new byte[spsLen];
            Buffer.BlockCopy(payload, 8, sps, 0, spsLen);
            var pps = new byte[ppsLen];
            Buffer.BlockCopy(payload, offset + 3, pps, 0, ppsLen);

            // Kept so HandleVideoSlice can feed them ahead of keyframes that lack their own.
            LastSps = sps;
            LastPps = pps;

            // Feed SPS/PPS to the decoder as Annex-B
            byte[] combined = new byte[4 + sps.Length + 4 + pps.Length];
            combined[0] = 0; combined[1] = 0; combined[2] = 0; combined[3] = 1;
            Buffer.BlockCopy(sps, 0, combined, 4, sps.Length);
            int ppsOffset = 4 + sps.Length;
            combined[ppsOffset + 0] = 0; combined[ppsOffset + 1] = 0; combined[ppsOffset + 2] = 0; combined[ppsOffset + 3] = 1;
            Buffer.BlockCopy(pps, 0, combined, ppsOffset + 4, pps.Length);

            // The caller holds _decoderLock and has checked that the decoder is not null.
            _h264Decoder!.Decode(combined);
            LogMessage?.Invoke($"[H264Decoder] Ingested SPS ({sps.Length}B) + PPS ({pps.Length}B)");
        }
        catch (Exception ex) { LogMessage?.Invoke($"[H264Decoder] SPS/PPS parse error: {ex.Message}"); }
    }

    /// <summary>Feeds one H.264 access unit into the decoder, handling Annex-B framing, JPEG
    /// frames, and ensuring a parameter set precedes every keyframe.</summary>
    private void HandleVideoSlice(byte[] payload, bool isKeyframe)
    {
        // Still images (JPEG/PNG) are shown directly.
        if (payload.Length > 8)
        {
            // A payload decoded as an image never reaches the H.264 decoder; if image decoding
            // throws, the payload falls through to the H.264 path.
            if (payload[0] == 0xFF && payload[1] == 0xD8) // JPEG SOI marker
            {
                // OnLoad reads the whole image during EndInit, so the stream can be disposed when
                // the block ends.
                try
                {
                    using var jpegStream = new MemoryStream(payload);
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = jpegStream;
                    bmp.EndInit();
                    bmp.Freeze();
                    OutputWidth = bmp.PixelWidth;
                    OutputHeight = bmp.PixelHeight;
                    FrameReady?.Invoke(bmp);
                    return;
                }
                catch { }
            }
            else if (payload[0] == 0x89 && payload[1] == 0x50) // PNG header
            {
                try
                {
                    using var pngStream = new MemoryStream(payload);
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = pngStream;
                    bmp.EndInit();
                    bmp.Freeze();
                    OutputWidth = bmp.PixelWidth;
                    OutputHeight = bmp.PixelHeight;
                    FrameReady?.Invoke(bmp);
                    return;
                }
                catch { }
            }
        }

        bool hasSpsPps = false;

        // Payloads arrive either Annex-B framed or with 4-byte length prefixes. A keyframe that
        // carries no SPS of its own gets the last known SPS+PPS fed ahead of it.
        bool isAnnexB = payload.Length >= 4 && payload[0] == 0 && payload[1] == 0 && payload[2] == 0 && payload[3] == 1
                     || payload.Length >= 3 && payload[0] == 0 && payload[1] == 0 && payload[2] == 1;
        // A three- or four-byte start code at the front marks the payload as Annex-B; anything
        // else is read as a sequence of 4-byte length prefixes.
        if (isAnnexB)
        {
            // A payload may carry several NAL units; look at all of them.
            foreach (var (nalStart, nalLength) in MediaFoundationHost.NalUnits(payload))
            {
                // NAL type 7 is an SPS; in this branch LastSps and LastPps are left as they are.
                if (nalLength > 0 && (payload[nalStart] & 0x1F) == 7) hasSpsPps = true;
            }
        }
        else
        {
            // Each 4-byte big-endian length is overwritten in place with the start code 00 00 00
            // 01, so the caller's array becomes Annex-B; for example, 00 00 00 05 65 becomes 00 00
            // 00 01 65. A length that is not positive or runs past the end stops the scan and
            // leaves the rest unchanged.
            int scan = 0;
            while (scan + 4 <= payload.Length)
            {
                int nalLength = BinaryPrimitives.ReadInt32BigEndian(payload.AsSpan(scan, 4));
                if (nalLength <= 0 || scan + 4 + nalLength > payload.Length) break;

                if (scan + 4 < payload.Length)
                {
                    int nalType = payload[scan + 4] & 0x1F;
                    if (nalType == 7) // SPS
                    {
                        hasSpsPps = true;
                        var sps = new byte[nalLength];
                        Buffer.BlockCopy(payload, scan + 4, sps, 0, nalLength);
                        LastSps = sps;
                    }
                    else if (nalType == 8) // PPS
                    {
                        var pps = new byte[nalLength];
                        Buffer.BlockCopy(payload, scan + 4, pps, 0, nalLength);
                        LastPps = pps;
                    }
                    else if (nalType == 5) // IDR slice
                    {
                        // An IDR slice makes the packet a keyframe even when the caller did not
                        // mark it as one.
                        isKeyframe = true;
                    }
                }

                payload[scan] = 0; payload[scan + 1] = 0; payload[scan + 2] = 0; payload[scan + 3] = 1; // replace the length prefix with a start code
                scan += 4 + nalLength;
            }
        }

        // The new array starts zeroed, so setting bytes 3 and offset+3 to 1 completes both 00 00
        // 00 01 start codes.
        if (isKeyframe && !hasSpsPps && LastSps != null && LastPps != null)
        {
            byte[] combinedSpsPps = new byte[4 + LastSps.Length + 4 + LastPps.Length];
            combinedSpsPps[3] = 1;
            Buffer.BlockCopy(LastSps, 0, combinedSpsPps, 4, LastSps.Length);
            int offset = 4 + LastSps.Length;
            combinedSpsPps[offset + 3] = 1;
            Buffer.BlockCopy(LastPps, 0, combinedSpsPps, offset + 4, LastPps.Length);
            
            _h264Decoder!.Decode(combinedSpsPps);
        }

        // The whole payload, with all its NAL units, goes to the decoder in one call.
        _h264Decoder!.Decode(payload);
    }

    /// <summary>
    /// Handler for the decoder's PictureReady: the buffer holds width*4 bytes of BGRA per row. The
    /// log line appears for the first five packets and then every 60th, by packet count.
    /// </summary>
    private void OnPictureReady(byte[] bgra, int width, int height)
    {
        OutputWidth = width;
        OutputHeight = height;

        if (_framesDecoded <= 5 || _framesDecoded % 60 == 0)
        {
            LogMessage?.Invoke($"[H264Decoder] Frame #{_framesDecoded}: {width}x{height}");
        }

        var bitmap = BitmapSource.Create(
            width, height, 96.0, 96.0, PixelFormats.Bgra32, null,
            bgra, width * 4);
        // Frozen so FrameReady handlers can use the bitmap from other threads.
        bitmap.Freeze();

        FrameReady?.Invoke(bitmap);
    }

    /// <summary>
    /// Repeated calls do nothing. The decoder is released under the lock, so a decode in progress
    /// finishes first, and ProcessNalUnit sees _isDisposed when it next takes the lock.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed) return;
        _isDisposed = true;
        _fpsStopwatch.Stop();
        _bitrateStopwatch.Stop();
        lock (_decoderLock)
        {
            _h264Decoder?.Dispose();
            _h264Decoder = null;
        }
    }
}
