/*
 * Checks the media layer piece by piece: ALAC frames decoded against reference PCM, H.264 keyframe
 * detection and NAL splitting, and a BGRA to NV12 round trip. Other tests cover encoders, the
 * decoder, and audio playback and capture when the Windows codecs or WASAPI cannot start. In that
 * case each part is expected to log a failure and return nothing rather than throw, except the AAC
 * encoder, whose platform exception surfaces.
 */
using PelmeRen.Media.Audio;
using PelmeRen.Media.Codecs;
using SharpGen.Runtime;

namespace PelmeRen.Tests.Media;

/// <summary>ALAC frames in Data/ were written by ffmpeg's ALAC encoder from the PCM files beside them.</summary>
public class MediaTests
{
    /// <summary>
    /// Reads fixtures from Media/Data beside the test assembly.
    /// </summary>
    private static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Media", "Data", name));

    [Theory]
    [InlineData("stereo")] // compressed, carrying its own sample count
    [InlineData("noise")] // noise does not compress, so the frame is verbatim
    [InlineData("loud")] // loud enough that the Rice parameter reaches its cap
    public void AlacFrameDecodesToThePcmItWasMadeFrom(string name)
    {
        var pcm = Data(name + ".pcm");
        var output = new byte[pcm.Length];
        // Decode returns the number of bytes written, which must equal the PCM length before the
        // bytes themselves are compared.
        Assert.Equal(pcm.Length, new AlacDecoder().Decode(Data(name + ".alac"), output));
        Assert.Equal(pcm, output);
    }

    [Fact]
    public void MonoFrameTakesTheConfiguredLengthAndFillsBothChannels()
    {
        var frame = Data("mono.alac");
        var mono = Data("mono.pcm");
        var decoder = new AlacDecoder();
        var output = new byte[mono.Length * 2];
        // Without configuration the mono frame decodes 352 samples, each written as a 4-byte pair.
        Assert.Equal(352 * 4, decoder.Decode(frame, output));

        decoder.SetConfig(4096, 40, 10, 14);
        // After SetConfig the same frame fills the whole buffer, twice the mono length, with each
        // 2-byte sample copied to both channels.
        Assert.Equal(output.Length, decoder.Decode(frame, output));
        Assert.Equal(Enumerable.Range(0, mono.Length / 2).SelectMany(i => new[] { mono[2 * i], mono[2 * i + 1], mono[2 * i], mono[2 * i + 1] }), output);
        // A buffer one byte too small yields 0 rather than a partial decode.
        Assert.Equal(0, decoder.Decode(frame, new byte[output.Length - 1]));
    }

    [Fact]
    public void KeyframesAreAnIdrOrSpsBehindAFourByteStartCode()
    {
        // 0x65 and 0x67 carry NAL types 5 and 7 in their low five bits. The second case finds the
        // SPS after a type-1 slice, and a three-byte start code is not recognised.
        Assert.True(H264Packetizer.IsKeyframe(new byte[] { 0, 0, 0, 1, 0x65, 0x88 }));
        Assert.True(H264Packetizer.IsKeyframe(new byte[] { 0, 0, 0, 1, 0x41, 0, 0, 0, 1, 0x67 }));
        Assert.False(H264Packetizer.IsKeyframe(new byte[] { 0, 0, 0, 1, 0x41, 0x9A }));
        Assert.False(H264Packetizer.IsKeyframe(new byte[] { 0, 0, 1, 0x65, 0x88, 0x84 }));
    }

    [Fact]
    public void EncoderThatCannotStartIsLoggedOnceAndGivesNothing()
    {
        using var packetizer = new H264Packetizer();
        var log = new List<string>();
        packetizer.LogMessage += log.Add;
        // A frame of 101×51 is logged as 100x50, so odd sizes are cut to even; the second call
        // adds no further log line.
        Assert.Null(packetizer.EncodeFrame(new byte[101 * 51 * 4], 101, 51, out var keyframe));
        Assert.Null(packetizer.EncodeFrame(new byte[101 * 51 * 4], 101, 51, out _));
        Assert.False(keyframe);
        Assert.StartsWith("[H264Encoder] Could not start the Windows H.264 encoder (100x50, 30 fps)", Assert.Single(log));
    }

    [Fact]
    public async Task DecoderThatCannotStartIsRetriedPerPacketAndTelemetryStillFlows()
    {
        using var engine = new H264DecoderEngine();
        var log = new List<string>();
        var metrics = new List<PelmeRen.Core.Models.SessionMetrics>();
        engine.LogMessage += log.Add;
        engine.TelemetryUpdated += metrics.Add;
        engine.ProcessNalUnit(new byte[] { 0, 0, 0, 1, 0x65, 0x88 }, 0, true);
        // With a pause of just over a second between packets, each packet retries initialization
        // and logs its own failure, and a single telemetry event counts both frames.
        await Task.Delay(1100);
        engine.ProcessNalUnit(new byte[] { 0, 0, 0, 1, 0x41, 0x9A }, 33, false);
        Assert.Equal(2, log.Count(l => l.StartsWith("[H264Decoder] Failed to initialize the Windows H.264 decoder")));
        var second = Assert.Single(metrics);
        Assert.Equal((2L, 1920, "H.264 (Windows)"), (second.FramesReceived, second.Width, second.Codec));
    }

    [Fact]
    public unsafe void PictureThroughNv12AndBackStaysWithinRounding()
    {
        const int width = 8, height = 4;
        // Each 2x2 block has one colour, so chroma subsampling loses nothing.
        var bgra = new byte[width * height * 4];
        for (var i = 0; i < bgra.Length; i++)
        {
            int x = i / 4 % width, y = i / 4 / width, block = y / 2 * width + x / 2;
            // The values stay within 30 to 219, so the conversion never clips at 0 or 255; alpha
            // is always 255.
            bgra[i] = i % 4 == 3 ? (byte)255 : (byte)(30 + (block * 37 + i % 4 * 71) % 190);
        }
        // An 8×4 NV12 picture takes 48 bytes: 32 for luma, followed directly by 16 for the
        // interleaved chroma plane.
        var nv12 = new byte[width * height * 3 / 2];
        Nv12Converter.FromBgra(bgra, width, height, width * 4, nv12);
        var back = new byte[bgra.Length];
        fixed (byte* planes = nv12) Nv12Converter.ToBgra(planes, planes + width * height, width, 0, 0, width, height, back, false);
        // Allowing ±3 covers rounding in both directions.
        Assert.All(Enumerable.Range(0, bgra.Length), i => Assert.InRange(back[i] - bgra[i], -3, 3));
    }

    [Fact]
    public void NalUnitsSplitAtBothStartCodesWithoutTrailingZeros()
    {
        var data = new byte[] { 0, 0, 0, 1, 0x67, 1, 2, 0, 0, 0, 0, 1, 0x68, 3, 0, 0, 0, 1 };
        // The first unit runs from 4 for 3 bytes and stops before the zeros ahead of the next
        // start code; the second, at 12, is 2 bytes long, cut before the trailing 0,0,0,1.
        Assert.Equal(new[] { (4, 3), (12, 2) }, MediaFoundationHost.NalUnits(data));
    }

    [Fact]
    public void AacEncoderRefusesAnUnsupportedRateAndReportsAMissingTransform()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => AacLcEncoder.Create(44000, 2, 128_000));
        // 44100 passes the rate check, and the SharpGenException shows creation reaching the
        // platform transform, which fails here.
        Assert.Throws<SharpGenException>(() => AacLcEncoder.Create(44100, 2, 128_000));
    }

    [Fact]
    public void PlaybackWithoutWasapiLogsAndStaysStopped()
    {
        using var playback = new AudioPlaybackEngine();
        var log = new List<string>();
        playback.LogMessage += log.Add;
        playback.Start();
        // Start logs its failure and leaves playback stopped; later PCM is accepted without adding
        // a log line.
        Assert.False(playback.IsPlaying);
        playback.PlayPcm(new byte[16], 0, 16);
        Assert.StartsWith("[AudioPlayback] Failed to start audio playback", Assert.Single(log));
    }

    [Fact]
    public async Task CaptureWithoutWasapiLogsAndReportsFalse()
    {
        using var capture = new ProcessAudioCapture();
        var log = new List<string>();
        capture.LogMessage += log.Add;
        // Starting capture of this test process returns false instead of throwing, and logs once.
        Assert.False(await capture.StartAsync((uint)Environment.ProcessId));
        Assert.False(capture.IsRunning);
        Assert.StartsWith("[AudioCapture] Could not capture", Assert.Single(log));
    }
}
