// Stand-in for the Vortice.MediaFoundation binding, which no package registry here serves.
// Media Foundation is part of Windows and is not rebuilt: this answers as a machine without it
// does. MFStartup returns a failing Result, and every other native call throws the same failure,
// so no transform starts and each caller reports that the way its own code already does.
// Only the types and members that PelmeRen.Media calls are declared.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    /// <summary>The answer of a machine that has no Media Foundation.</summary>
    internal static Result Unavailable => Result.NotImplemented;

    internal static SharpGenException Missing() =>
        new(Unavailable, "Media Foundation is not available on this machine.", null);

    /// <summary>
    /// The real call starts Media Foundation; this one ignores useLightVersion and starts nothing.
    /// </summary>
    public static Result MFStartup(bool useLightVersion) => Unavailable;
    public static IMFMediaType MFCreateMediaType() => throw Missing();
    public static IMFSample MFCreateSample() => throw Missing();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Missing();
}

public class IMFAttributes : ComObject
{
    public IMFAttributes(nint nativePtr) : base(nativePtr) { }

    public void Set(Guid key, uint value) => throw MediaFactory.Missing();
    public void Set(Guid key, ulong value) => throw MediaFactory.Missing();
    public void Set(Guid key, Guid value) => throw MediaFactory.Missing();
    public Guid GetGUID(Guid key) => throw MediaFactory.Missing();
    public uint GetUInt32(Guid key) => throw MediaFactory.Missing();
    public ulong GetUInt64(Guid key) => throw MediaFactory.Missing();
    public byte[] GetBlob(Guid key) => throw MediaFactory.Missing();
}

public class IMFMediaType : IMFAttributes
{
    public IMFMediaType(nint nativePtr) : base(nativePtr) { }
}

public class IMFSample : IMFAttributes
{
    public IMFSample(nint nativePtr) : base(nativePtr) { }

    public long SampleTime { get => throw MediaFactory.Missing(); set => throw MediaFactory.Missing(); }
    public long SampleDuration { get => throw MediaFactory.Missing(); set => throw MediaFactory.Missing(); }
    public void AddBuffer(IMFMediaBuffer buffer) => throw MediaFactory.Missing();
    public IMFMediaBuffer ConvertToContiguousBuffer() => throw MediaFactory.Missing();
}

public class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(nint nativePtr) : base(nativePtr) { }

    public int CurrentLength { get => throw MediaFactory.Missing(); set => throw MediaFactory.Missing(); }
    public void Lock(out nint buffer, out int maxLength, out int currentLength) => throw MediaFactory.Missing();
    public void Unlock() => throw MediaFactory.Missing();
}

public class IMFCollection : ComObject
{
    public IMFCollection(nint nativePtr) : base(nativePtr) { }
}

public class IMFTransform : ComObject
{
    public IMFTransform(nint nativePtr) : base(nativePtr) { }

    public IMFAttributes Attributes => throw MediaFactory.Missing();
    public void SetInputType(int inputStreamID, IMFMediaType? type, int flags) => throw MediaFactory.Missing();
    public void SetOutputType(int outputStreamID, IMFMediaType? type, int flags) => throw MediaFactory.Missing();
    public IMFMediaType GetOutputAvailableType(int outputStreamID, int typeIndex) => throw MediaFactory.Missing();
    public IMFMediaType GetOutputCurrentType(int outputStreamID) => throw MediaFactory.Missing();
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamID) => throw MediaFactory.Missing();
    public void ProcessMessage(TMessageType message, nuint param) => throw MediaFactory.Missing();
    public void ProcessInput(int inputStreamID, IMFSample sample, int flags) => throw MediaFactory.Missing();

    /// <summary>
    /// Unlike the other transform members, ProcessOutput does not throw here. It sets status to 0,
    /// leaves outputSamples as it was given and returns the failing Result, whereas the real
    /// binding calls the native transform, which can fill the output sample.
    /// </summary>
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status)
    {
        status = 0;
        return MediaFactory.Unavailable;
    }
}

/// <summary>
/// Only Flags and Size are declared, fewer fields than the native output stream info, which also
/// carries an alignment.
/// </summary>
public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public IMFCollection? Events;
}

public enum TMessageType
{
    CommandFlush = 0,
    CommandDrain = 1,
    NotifyBeginStreaming = 0x10000000,
    NotifyEndOfStream = 0x10000002,
    NotifyStartOfStream = 0x10000003,
}

public enum ProcessOutputFlags
{
    None = 0,
}

public enum VideoInterlaceMode
{
    Progressive = 2,
}

/// <summary>Media type attribute keys (mfapi.h).</summary>
public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid MpegSequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
    public static readonly Guid MinimumDisplayAperture = new("d7388766-18fe-48c6-a177-ee894867c8c4");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid AudioNumChannels = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    public static readonly Guid AudioSamplesPerSecond = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    public static readonly Guid AudioAvgBytesPerSecond = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    public static readonly Guid AudioBlockAlignment = new("322de230-9eeb-43bd-ab7a-ff412251541d");
    public static readonly Guid AudioBitsPerSample = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid Audio = new("73647561-0000-0010-8000-00aa00389b71");
}

public static class AudioFormatGuids
{
    public static readonly Guid Pcm = new("00000001-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
}
