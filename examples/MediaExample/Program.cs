// Uses PelmeRen.Media: dotnet run --project examples/MediaExample -- FRAME.alac [FRAME.alac ...]
// Each file is one ALAC packet of 44.1 kHz, 16-bit stereo, 352 samples.
using NAudio.Wave;
using PelmeRen.Media.Audio;
using PelmeRen.Media.Codecs;

var decoder = new AlacDecoder();
var pcm = new List<byte>();
using (var wav = new WaveFileWriter("decoded.wav", new WaveFormat(decoder.SampleRate, decoder.BitsPerSample, decoder.Channels)))
{
    // Room for one decoded packet: 352 samples times 4 bytes (2 channels of 2 bytes) is 1408
    // bytes.
    var buffer = new byte[decoder.SamplesPerFrame * 4];
    foreach (var file in args)
    {
        // Decode returns the number of bytes it wrote; those go both into the file and into pcm
        // for playback.
        var count = decoder.Decode(File.ReadAllBytes(file), buffer);
        wav.Write(buffer, 0, count);
        pcm.AddRange(buffer.Take(count));
        Console.WriteLine($"{file}: {count} bytes of PCM");
    }
}
Console.WriteLine("Wrote decoded.wav");

using (var playback = new AudioPlaybackEngine())
{
    playback.LogMessage += Console.WriteLine;
    playback.Start();
    playback.PlayPcm(pcm.ToArray(), 0, pcm.Count);
    // Waits while the audio plays: bytes divided by 4 per sample frame and by the sample rate, in
    // ms, plus 200; ten packets of 1408 bytes wait 79 + 200 = 279 ms.
    if (playback.IsPlaying) Thread.Sleep(pcm.Count * 1000 / (decoder.SampleRate * 4) + 200);
}

const int width = 320, height = 240;
var picture = new byte[width * height * 4];
// The column index is cast to byte, so it wraps past 255: columns 256 to 319 repeat 0 to 63.
for (var i = 0; i < picture.Length; i += 4)
    (picture[i], picture[i + 1], picture[i + 2], picture[i + 3]) = ((byte)(i / 4 % width), (byte)(i / 4 / width), 128, 255);
using var packetizer = new H264Packetizer();
string? reason = null;
// Keeps only the first log message as the reason that is printed on failure.
packetizer.LogMessage += message => reason ??= message;
var accessUnit = packetizer.EncodeFrame(picture, width, height, out var keyframe);
Console.WriteLine(accessUnit is null
    ? $"H.264: no access unit. {reason}"
    : $"H.264: {accessUnit.Length} bytes, keyframe: {keyframe}");
