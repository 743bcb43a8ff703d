/*
 * Builds TSPL for a label job: Header sets media, direction, density and speed once, and Page
 * emits a CLS/BITMAP/PRINT block for one page image. When millimetre sizes are missing, they are
 * computed from dots and dpi. Offsets are turned into dots: a negative offset crops the image, and
 * a positive one moves the BITMAP origin.
 */
using System.Globalization;
using System.Text;

namespace PrintAgent;

/// <summary>Dựng lệnh TSPL: header (SIZE/GAP/DIRECTION/...) và trang BITMAP; số bỏ .00.</summary>
public static class LabelTspl
{
    private const string Crlf = "\r\n";

    public static string Num(double n)
    {
        if (!double.IsFinite(n)) throw new ArgumentException("Số không hợp lệ");
        // For example, 12.5 prints as 12.5 and 40.0 as 40, always with a dot as the decimal
        // separator.
        double r = Math.Floor(n * 100 + 0.5) / 100; // 2 chữ số, round-half-up (negatives như JS)
        if (r == 0) r = 0; // -0.0 → 0
        return r.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// For example, 812 dots at 203 dpi gives 101.6 mm.
    /// </summary>
    public static double WidthMm(LabelPrintRequest r) => r.WidthMm ?? r.WidthDots * 25.4 / r.Dpi;
    public static double HeightMm(LabelPrintRequest r) => r.HeightMm ?? r.HeightDots * 25.4 / r.Dpi;

    public static string Header(LabelPrintRequest r, int defaultDirection = 1)
    {
        var lines = new List<string> { $"SIZE {Num(WidthMm(r))} mm,{Num(HeightMm(r))} mm" };
        string media = (r.MediaType ?? "").ToLowerInvariant();
        // A continuous media type forces a zero gap; blackmark emits BLINE, and any other or empty
        // media type emits GAP.
        double gap = media == "continuous" ? 0 : r.GapMm;
        double gapOffset = r.GapOffsetMm ?? 0;
        lines.Add(media == "blackmark" ? $"BLINE {Num(gap)} mm,{Num(gapOffset)} mm" : $"GAP {Num(gap)} mm,{Num(gapOffset)} mm");
        lines.Add($"DIRECTION {r.Direction ?? defaultDirection}");
        lines.Add("REFERENCE 0,0");
        if (r.Darkness is int d) lines.Add($"DENSITY {d}");
        if (r.Speed is double s) lines.Add("SPEED " + Num(s));
        return string.Join(Crlf, lines) + Crlf;
    }

    /// <summary>Làm tròn half-up như Math.floor(x+0.5) của JS.</summary>
    public static int Dots(double mm, int dpi) => (int)Math.Floor(mm * dpi / 25.4 + 0.5);

    public static byte[] BitmapData(MonoImage m)
    {
        int bytesPerRow = m.BytesPerRow;
        int rightPad = m.Width % 8;
        // Width 10 gives rightPad 2 and mask 0xC0, keeping the two real pixels of the last byte.
        int rightMask = rightPad == 0 ? 0xFF : (0xFF << (8 - rightPad)) & 0xFF;
        byte[] data = new byte[bytesPerRow * m.Height];
        for (int y = 0; y < m.Height; y++)
            for (int x = 0; x < bytesPerRow; x++)
            {
                int b = m.Data[y * bytesPerRow + x];
                if (x == bytesPerRow - 1)
                    b &= rightMask; // padding phải = trắng
                // Bytes are inverted so that a printed dot becomes 0; masking first makes the
                // padding bits 1 after inversion.
                data[y * bytesPerRow + x] = (byte)(~b & 0xFF);
            }
        return data;
    }

    public static byte[] Page(MonoImage m, LabelPrintRequest r) => Page(m, r, r.Copies);

    public static byte[] Page(MonoImage m, LabelPrintRequest r, int copies)
    {
        int dx = Dots(r.OffsetXmm ?? 0, r.Dpi);
        int dy = Dots(r.OffsetYmm ?? 0, r.Dpi);
        // An offset of -2 mm at 203 dpi gives -16 dots: 16 columns are cropped and the BITMAP x
        // origin is 0.
        MonoImage cropped = Pbm.Crop(m, -dx, -dy);
        using var s = new MemoryStream();
        void Ascii(string x) { byte[] h = Encoding.ASCII.GetBytes(x); s.Write(h, 0, h.Length); }
        Ascii($"CLS{Crlf}BITMAP {Math.Max(0, dx)},{Math.Max(0, dy)},{cropped.BytesPerRow},{cropped.Height},0,");
        byte[] data = BitmapData(cropped);
        s.Write(data, 0, data.Length);
        Ascii($"{Crlf}PRINT 1,{copies}{Crlf}");
        return s.ToArray();
    }
}
