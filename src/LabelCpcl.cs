/*
 * Builds the raw command bytes for one CPCL label page from a 1-bit image and a print request,
 * with no I/O. Page converts the millimetre offsets to dots, crops the image, and emits a header
 * line, optional darkness, speed and media-sensing lines, and one EG graphics line with the bitmap
 * in hex from Hex. It ends with FORM, unless the media is continuous, and then PRINT. The helpers
 * Resolution, Contrast and SpeedLevel map request values onto CPCL ranges, and the calibration
 * code also uses Resolution.
 */
namespace PrintAgent;

/// <summary>Dựng gói lệnh cho máy tem máy-riêng (CPCL). THUẦN, không I/O.</summary>
public static class LabelCpcl
{
    private const string Crlf = "\r\n";
    public const int MaxCopies = 1024;

    /// <summary>
    /// Only 203 is changed (to 200); every other dpi value is passed through unchanged.
    /// </summary>
    public static int Resolution(int dpi) => dpi == 203 ? 200 : dpi;

    /// <summary>
    /// Example: darkness 10 becomes 10 &gt;&gt; 2 = 2, and darkness 20 is clamped to 15, giving 3.
    /// </summary>
    public static int Contrast(int darkness) => Math.Clamp(darkness, 0, 15) >> 2; // 0–15 → 0–3.

    /// <summary>
    /// Rounds half up and then clamps to 0–5, so 2.5 gives 3 and -1 gives 0.
    /// </summary>
    public static int SpeedLevel(double speed) => Math.Clamp((int)Math.Floor(speed + 0.5), 0, 5);

    /// <summary>ASCII hex của ảnh 1-bit: MSB trái, bit thừa cuối mỗi dòng = 0.</summary>
    public static string Hex(MonoImage m)
    {
        int bpr = m.BytesPerRow;
        int tail = m.Width % 8;
        // Clears the padding bits of the last byte in each row. Example: width 13 gives tail 5 and
        // mask 0xF8, which keeps the 5 real pixels.
        int mask = tail == 0 ? 0xFF : (0xFF << (8 - tail)) & 0xFF;
        var sb = new System.Text.StringBuilder(bpr * m.Height * 2);
        for (int y = 0; y < m.Height; y++)
        {
            for (int b = 0; b < bpr; b++)
            {
                int v = m.Data[y * bpr + b];
                if (b == bpr - 1) v &= mask;
                sb.Append("0123456789ABCDEF"[v >> 4]).Append("0123456789ABCDEF"[v & 0x0F]);
            }
        }
        return sb.ToString();
    }

    /// <summary>Một trang: prolog + EG/EXPANDED-GRAPHICS (+ FORM) + PRINT.</summary>
    public static byte[] Page(MonoImage m, LabelPrintRequest r, int copies)
    {
        // Checked before any work, so a count outside 1–1024 never reaches the command header.
        if (copies < 1 || copies > MaxCopies) throw new ArgumentException($"CPCL: số bản 1–{MaxCopies}");
        int ox = LabelTspl.Dots(r.OffsetXmm ?? 0, r.Dpi), oy = LabelTspl.Dots(r.OffsetYmm ?? 0, r.Dpi);
        var crop = Pbm.Crop(m, -ox, -oy);
        int res = Resolution(r.Dpi);
        string type = (r.MediaType ?? "").ToLowerInvariant();
        var lines = new List<string>
        {
            $"! 0 {res} {res} {crop.Height} {copies}",
            $"PAGE-WIDTH {crop.Width}",
        };
        if (r.Darkness.HasValue) lines.Add($"CONTRAST {Contrast(r.Darkness.Value)}");
        if (r.Speed.HasValue) lines.Add($"SPEED {SpeedLevel(r.Speed.Value)}");
        if (type == "blackmark") lines.Add("BAR-SENSE");
        else if (type is "roll" or "sheet") lines.Add("GAP-SENSE");
        // The EG origin takes only non-negative offsets, so a negative offset becomes 0 here.
        // Width is given in bytes per row and height in rows of the cropped image.
        lines.Add($"EG {crop.BytesPerRow} {crop.Height} {Math.Max(0, ox)} {Math.Max(0, oy)} {Hex(crop)}");
        if (type != "continuous") lines.Add("FORM");
        lines.Add("PRINT");
        return System.Text.Encoding.ASCII.GetBytes(string.Join(Crlf, lines) + Crlf);
    }
}
