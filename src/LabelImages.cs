/*
 * Turns one page's bytes into a GDI+ bitmap stamped with the given dpi. PBM input is repacked row
 * by row into a 1bpp indexed bitmap. Any other format is decoded by GDI+ and copied, so the result
 * outlives the source stream.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PrintAgent;

/// <summary>Nạp trang (PBM hoặc ảnh thường) thành System.Drawing.Image với dpi cho trước.</summary>
public static class LabelImages
{
    public static System.Drawing.Image Load(byte[] bytes, int dpi)
    {
        if (Pbm.IsPbm(bytes))
        {
            MonoImage mi = Pbm.Parse(bytes);
            Bitmap bmp = new(mi.Width, mi.Height, PixelFormat.Format1bppIndexed);
            var d = bmp.LockBits(new Rectangle(0, 0, mi.Width, mi.Height), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
            try
            {
                // Stride is rounded up to a multiple of 4 bytes, so the buffer can be wider than
                // BytesPerRow; its extra bytes are filled with 255 before copying.
                var row = new byte[d.Stride];
                for (int y = 0; y < mi.Height; y++)
                {
                    Array.Fill<byte>(row, 255);
                    for (int i = 0; i < mi.BytesPerRow; i++)
                        row[i] = (byte)~mi.Data[y * mi.BytesPerRow + i]; // 1bpp: index0=black
                    Marshal.Copy(row, 0, d.Scan0 + y * d.Stride, d.Stride);
                }
            }
            finally
            {
                bmp.UnlockBits(d);
            }
            bmp.SetResolution(dpi, dpi);
            return bmp;
        }
        using var ms = new MemoryStream(bytes);
        using var src = new Bitmap(ms);
        var copy = new Bitmap(src); // tách khỏi stream
        copy.SetResolution(dpi, dpi);
        return copy;
    }
}
