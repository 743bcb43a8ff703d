/*
 * Applies a request's X/Y scale to a 1-bit label image before it is encoded. The image keeps its
 * width and height: each output pixel takes the source pixel it maps back to, and pixels that map
 * outside the source stay white. Offsets are left to the encoders.
 */
namespace PrintAgent;

/// <summary>Co giãn ảnh tem theo tỉ lệ X/Y của yêu cầu, giữ nguyên khổ ảnh.</summary>
public static class LabelAdjust
{
    /// <summary>Returns the same instance when neither scale is set to something other than 1.</summary>
    public static MonoImage Apply(MonoImage m, LabelPrintRequest r)
        => r.ScaleX is { } sx && sx != 1 || r.ScaleY is { } sy && sy != 1
            ? Scale(m, r.ScaleX ?? 1, r.ScaleY ?? 1)
            : m;

    /// <summary>Pixel (x, y) of the result is source pixel (floor(x/sx), floor(y/sy)).</summary>
    public static MonoImage Scale(MonoImage m, double sx, double sy)
    {
        byte[] data = new byte[m.Data.Length];
        int tr = m.BytesPerRow;
        for (int y = 0; y < m.Height; y++)
        {
            int from = (int)Math.Floor(y / sy);
            if (from < 0 || from >= m.Height) continue;
            for (int x = 0; x < m.Width; x++)
            {
                int fx = (int)Math.Floor(x / sx);
                if (fx >= 0 && fx < m.Width && m.Black(fx, from))
                    data[y * tr + (x >> 3)] |= (byte)(0x80 >> (x & 7));
            }
        }
        return m with { Data = data };
    }
}
