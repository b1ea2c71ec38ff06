using System.Threading.Tasks;

namespace PelmeRen.Media.Codecs;

/// <summary>
/// NV12 &lt;-&gt; BGRA conversion for the Windows Media Foundation H.264 path.
///
/// NV12 (one full-res luma plane, one half-res interleaved U/V plane) is the
/// format the Windows MFT encoder/decoder are driven with, while the pictures
/// around them are BGRA.
/// </summary>
internal static class Nv12Converter
{
    /// <summary>Converts an NV12 picture into tight BGRA pixels, optionally cropping.</summary>
    public static unsafe void ToBgra(
        byte* luma, byte* chroma, int stride, int cropX, int cropY,
        int width, int height, byte[] bgra, bool bt709)
    {
        // Limited-range coefficients for 8-bit samples, stored as Q8 (BT.709 or BT.601):
        // R = Y + rv*V, G = Y - gu*U - gv*V, B = Y + bu*U.
        int rv, gu, gv, bu;
        // Example BT.601 with Y 235, U and V 128: l = 219 * 298 = 65262, (65262 + 128) >> 8 = 255,
        // giving white.
        if (bt709) { rv = 459; gu = 55; gv = 136; bu = 541; }
        else       { rv = 409; gu = 100; gv = 208; bu = 516; }

        fixed (byte* target = bgra)
        {
            byte* dst = target;
            // Each row writes a separate output range, so rows can convert in parallel without
            // locking.
            Parallel.For(0, height, y =>
            {
                byte* yRow = luma + (long)(cropY + y) * stride + cropX;
                // Chroma rows cover two luma rows; each pixel takes the U/V pair of its own column,
                // cropX + x rounded down to an even byte so U stays before V.
                byte* cRow = chroma + (long)((cropY + y) >> 1) * stride;
                byte* out_ = dst + (long)y * width * 4;

                for (int x = 0; x < width; x++)
                {
                    int l = (yRow[x] - 16) * 298;
                    int u = cRow[(cropX + x) & ~1] - 128;
                    int v = cRow[((cropX + x) & ~1) + 1] - 128;

                    int red = (l + rv * v + 128) >> 8;
                    int green = (l - gu * u - gv * v + 128) >> 8;
                    int blue = (l + bu * u + 128) >> 8;

                    byte* px = out_ + x * 4;
                    px[0] = Clamp(blue);
                    px[1] = Clamp(green);
                    px[2] = Clamp(red);
                    px[3] = 0xFF;
                }
            });
        }
    }

    /// <summary>Converts BGRA into an NV12 frame (chroma from 2x2 averages, limited-range BT.601).</summary>
    public static unsafe void FromBgra(
        byte[] bgra, int width, int height, int sourceStride, byte[] nv12)
    {
        fixed (byte* source = bgra)
        fixed (byte* target = nv12)
        {
            byte* pixels = source;
            byte* yPlane = target;
            byte* uvPlane = target + (long)width * height;

            // Chroma is subsampled 2x2, so rows are processed two at a time.
            Parallel.For(0, height / 2, pair =>
            {
                int y = pair * 2;
                for (int row = 0; row < 2; row++)
                {
                    byte* src = pixels + (long)(y + row) * sourceStride;
                    byte* yRow = yPlane + (long)(y + row) * width;
                    for (int x = 0; x < width; x++)
                    {
                        int blue = src[x * 4], green = src[x * 4 + 1], red = src[x * 4 + 2];
                        yRow[x] = (byte)(((66 * red + 129 * green + 25 * blue + 128) >> 8) + 16);
                    }
                }

                byte* first = pixels + (long)y * sourceStride;
                byte* second = first + sourceStride;
                byte* uvRow = uvPlane + (long)pair * width;
                // Assumes an even width; an odd width would read one pixel past each row end.
                for (int x = 0; x < width; x += 2)
                {
                    int blue = (first[x * 4] + first[x * 4 + 4] + second[x * 4] + second[x * 4 + 4]) >> 2;
                    int green = (first[x * 4 + 1] + first[x * 4 + 5] + second[x * 4 + 1] + second[x * 4 + 5]) >> 2;
                    int red = (first[x * 4 + 2] + first[x * 4 + 6] + second[x * 4 + 2] + second[x * 4 + 6]) >> 2;

                    // Both chroma values stay within 16..240 for 8-bit input, so the byte casts do
                    // not wrap.
                    int u = ((-38 * red - 74 * green + 112 * blue + 128) >> 8) + 128;
                    int v = ((112 * red - 94 * green - 18 * blue + 128) >> 8) + 128;
                    uvRow[x] = (byte)u;
                    uvRow[x + 1] = (byte)v;
                }
            });
        }
    }

    private static byte Clamp(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
}
