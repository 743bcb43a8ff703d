/*
 * Turns a bill into a black-and-white label bitmap, then into packed TSPL bit data. Render gets
 * the label size from SizeMm and converts millimetres to printer dots with Dots. It then tries
 * smaller and smaller scales with Measure until the content fits. Every line is drawn with the
 * same FontFor and FormatFor settings, so the drawn height matches the measured one. ToTsplBits
 * packs the rendered bitmap at one bit per dot, and Png encodes the same render for preview.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;

namespace PrintAgent;

/// <summary>Lỗi trước khi in: máy chưa in gì nên có thể in lại an toàn.</summary>
public sealed class NotPrintedException : Exception
{
    /// <summary>
    /// Code defaults to PRINTER_UNAVAILABLE; SizeMm passes that value explicitly, and
    /// PrinterPreflight passes its own codes such as PRINTER_OFFLINE or PAPER_OUT.
    /// </summary>
    public NotPrintedException(string message, Exception? inner = null, string code = LabelItemCode.PrinterUnavailable) : base(message, inner) => Code = code;
    public string Code { get; }
}

/// <summary>
/// Không rõ máy đã in hay chưa → không in lại (chống tem trùng).
/// </summary>
public sealed class LabelUnknownException : Exception
{
    /// <summary>
    /// Code has no default here; SpoolWatch sets values such as SPOOL_TIMEOUT or
    /// CANCELLED_IN_FLIGHT, so callers can tell cases apart without reading the message.
    /// </summary>
    public LabelUnknownException(string code, string message, Exception? inner = null) : base(message, inner) => Code = code;
    public string Code { get; }
}

/// <summary>
/// Vẽ hoá đơn thành một ẢNH ĐEN/TRẮNG cho máy in tem TSPL: tự co cỡ chữ cho vừa tem,
/// rồi gửi dạng BITMAP để giữ đúng kiểu chữ.
/// </summary>
public static class LabelRenderer
{
    /// <summary>
    /// Used when Render gets no dpi, and always by Png; at 203 dpi one millimetre is about 8 dots.
    /// </summary>
    public const int Dpi = 203;
    /// <summary>Bù lệch tem tối đa ±5 mm.</summary>
    public const double MaxOffsetMm = 5;

    /// <summary>Tự co cỡ chữ (nhỏ nhất 50%) để nội dung vừa tem; phần vẫn tràn đáy bị cắt và báo Clipped.</summary>
    /// <param name="dpi">Độ phân giải máy in (chấm/inch).</param>
    public static Result Render(BillRequest bill, string? fontFamily = null, int dpi = Dpi)
    {
        // SizeMm runs first, so an invalid paper size throws NotPrintedException before any bitmap
        // exists.
        var (w, h) = SizeMm(bill.BlocksJson?.PaperSize);
        // Example: a 70x50mm label at 203 dpi gives 559 dots wide, rounded up to 560 below, and
        // 400 dots high; the 1.5 mm margin is 12 dots.
        int widthDots = Dots(w, dpi);
        widthDots = (widthDots + 7) / 8 * 8; // làm tròn lên bội 8 cho đủ byte
        int heightDots = Dots(h, dpi);
        int margin = Dots(1.5d, dpi);

        // Image lines are dropped; only text and dividers are measured and drawn.
        var lines = ContentBuilder.Build(bill).Where(l => l.Kind != "image").ToList();
        string family = string.IsNullOrWhiteSpace(fontFamily) ? "Arial" : fontFamily;

        // Format24bppRgb matches the format ToTsplBits locks with, three bytes per pixel.
        var bitmap = new Bitmap(widthDots, heightDots, PixelFormat.Format24bppRgb);
        // 1 px = 1 chấm máy in.
        bitmap.SetResolution(dpi, dpi);
        try
        {
            using var g = Graphics.FromImage(bitmap);
            g.PageUnit = GraphicsUnit.Pixel; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

            float scale = 1f;
            bool clipped = false;
            // Scales are tried largest first, and the first one whose measured height fits the
            // usable height wins. If even 0.5 is too tall, scale stays 0.5 and Clipped is set.
            // Example: on a 376-dot usable height, content measuring 500 dots at 1.0 and 370 at
            // 0.92 picks 0.92.
            float[] scales = [1f, .92f, .85f, .78f, .72f, .66f, .6f, .55f, .5f];
            foreach (float s in scales)
            {
                scale = s;
                if (Measure(g, lines, family, s, dpi, widthDots - 2 * margin) <= heightDots - 2 * margin) break;
                if (s == scales[^1]) clipped = true;
            }

            // The white background is what ToTsplBits leaves as unset dots; only dark pixels
            // become black.
            g.Clear(Color.White);
            // Offsets are clamped to ±MaxOffsetMm before conversion, so at 203 dpi the frame and
            // text move together by at most 40 dots each way.
            g.TranslateTransform(Dots(Math.Clamp(bill.LabelOffsetXMm, -MaxOffsetMm, MaxOffsetMm), dpi), Dots(Math.Clamp(bill.LabelOffsetYMm, -MaxOffsetMm, MaxOffsetMm), dpi)); // bù lệch tem (mm → chấm)
            if (bill.LabelFrame) // khung viền để căn tem thật với bản xem trước
            {
                // The frame is inset 0.5 mm (4 dots at 203 dpi) and drawn with a pen at least 2
                // dots wide; the -1 keeps its right and bottom edges inside the bitmap.
                int f = Dots(.5d, dpi);
                using var pen = new Pen(Color.Black, Math.Max(2, dpi / 100));
                g.DrawRectangle(pen, f, f, widthDots - 2 * f - 1, heightDots - 2 * f - 1);
            }
            float y = margin;
            foreach (var ln in lines)
            {
                if (y >= heightDots - margin) { clipped = true; break; } // tràn đáy: phần rơi ra ngoài tem là phần quá dài, đã cho thu nhỏ
                if (ln.Kind == "divider")
                {
                    using var pen = new Pen(Color.Black, Math.Max(1, dpi / 100));
                    // A divider is drawn 3 dots below y and takes 7 dots, the same 7 that Measure
                    // counts.
                    g.DrawLine(pen, margin, y + 3, widthDots - margin, y + 3);
                    y += 7;
                    continue;
                }
                using var font = FontFor(ln.Style, family, scale, dpi);
                using var sf = FormatFor(ln.Style);
                // An empty line is measured as a space, so blank lines still take one line of
                // height; the width limit makes text wrap exactly as Measure assumed.
                var size = g.MeasureString(ln.Text.Length == 0 ? " " : ln.Text, font, widthDots - 2 * margin, sf);
                // The layout box ends at the bottom margin, and LineLimit draws only whole lines
                // into it; Math.Max keeps the height positive when y is just above the margin.
                g.DrawString(ln.Text, font, Brushes.Black, new RectangleF(margin, y, widthDots - 2 * margin, Math.Max(1, heightDots - margin - y)), sf);
                // The extra dot per line matches Measure, so a scale that fitted there fits here.
                y += size.Height + 1;
            }
            return new Result(bitmap, scale, clipped);
        }
        catch
        {
            // On success the bitmap belongs to the returned Result and the caller disposes it;
            // only on failure is it disposed here.
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Sums the height Render's draw loop would use at one scale: 7 dots per divider, and measured
    /// text height plus 1 for every other line, wrapped at the usable width.
    /// </summary>
    private static float Measure(Graphics g, List<Line> lines, string family, float scale, int dpi, int usable)
    {
        float h = 0;
        foreach (var ln in lines)
        {
            if (ln.Kind == "divider") { h += 7; continue; }
            using var font = FontFor(ln.Style, family, scale, dpi);
            using var sf = FormatFor(ln.Style);
            h += g.MeasureString(ln.Text.Length == 0 ? " " : ln.Text, font, usable, sf).Height + 1;
        }
        return h;
    }

    internal static Font FontFor(Block style, string family, float scale, int dpi)
    {
        // style.FontSize là cỡ CSS (96 px/inch): đổi ra chấm máy in.
        var fs = (style.Bold ? FontStyle.Bold : FontStyle.Regular) | (style.Italic ? FontStyle.Italic : FontStyle.Regular)
               | (style.Underline ? FontStyle.Underline : FontStyle.Regular);
        // The CSS size is clamped to 6–48 px, converted by dpi/96 and scaled, with an 8-dot floor.
        // Example: 12 px at 203 dpi and scale 0.85 gives 12*203/96*0.85 ≈ 21.6 dots.
        float size = Math.Max(8, Math.Clamp(style.FontSize, 6, 48) * dpi / 96f * scale);
        return new Font(family, size, fs, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// GenericTypographic drops the default format's extra padding; any Align other than center or
    /// right, in any letter case, falls back to left.
    /// </summary>
    internal static StringFormat FormatFor(Block style) => new(StringFormat.GenericTypographic)
    {
        Alignment = style.Align.ToLowerInvariant() switch { "center" => StringAlignment.Center, "right" => StringAlignment.Far, _ => StringAlignment.Near },
        Trimming = StringTrimming.EllipsisCharacter,
        FormatFlags = StringFormatFlags.LineLimit,
    };

    /// <summary>Ảnh → dữ liệu BITMAP TSPL: bit = 1 là trắng, 0 là đen. Điểm có tổng ba kênh nhỏ hơn 384 là đen;
    /// bit cao nhất trong byte là điểm bên trái.</summary>
    public static byte[] ToTsplBits(Bitmap bitmap)
    {
        // Packs 8 dots per byte and expects a width that is a multiple of 8, which Render
        // guarantees.
        int stride = bitmap.Width / 8;
        byte[] tspl = new byte[stride * bitmap.Height];
        // Starting with every bit at 1 makes all dots white; only dark pixels clear their bit.
        Array.Fill(tspl, (byte)0xFF);
        var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            // Rows are copied one at a time; Math.Abs sizes the buffer correctly when Stride is
            // negative for a bottom-up bitmap.
            var row = new byte[Math.Abs(data.Stride)];
            for (int y = 0; y < bitmap.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int x = 0; x < bitmap.Width; x++)
                {
                    int px = x * 3;
                    // Three channel bytes summing below 384 count as black, so mid grey
                    // 128,128,128 sums to exactly 384 and stays white. Dot x clears bit 0x80 >>
                    // x%8 of byte x/8; for example, x = 10 clears 0x20 in byte 1.
                    if (row[px] + row[px + 1] + row[px + 2] < 384) tspl[y * stride + x / 8] &= (byte)~(0x80 >> x % 8);
                }
            }
        }
        finally { bitmap.UnlockBits(data); }
        return tspl;
    }

    public static readonly string[] Sizes = ["40x30mm", "50x30mm", "50x40mm", "70x50mm", "custom"];

    public static (int w, int h) SizeMm(string? paper)
    {
        // Không tin khổ tem từ client: khổ ngoài giới hạn bị từ chối.
        var m = new Regex(@"^(\d{2,3})x(\d{2,3})mm$").Match((paper ?? "").Trim().ToLowerInvariant());
        if (m.Success)
        {
            int w = int.Parse(m.Groups[1].Value), h = int.Parse(m.Groups[2].Value);
            if (w is >= 20 and <= 110 && h is >= 15 and <= 150) return (w, h);
        }
        throw new NotPrintedException("Khổ tem không hợp lệ", code: LabelItemCode.PrinterUnavailable);
    }

    public static bool IsSize(string? paper)
    {
        // Uses SizeMm's own rules, so IsSize and Render always agree on validity; "custom" returns
        // false.
        try { SizeMm(paper); return true; }
        catch (NotPrintedException) { return false; }
    }

    /// <summary>
    /// Rounds to the nearest dot: 30 mm at 203 dpi is 239.76, so 240.
    /// </summary>
    public static int Dots(double mm, int dpi = Dpi) => (int)Math.Round(mm * dpi / 25.4);

    /// <summary>Kết quả vẽ: phải dispose bitmap khi xong.</summary>
    public sealed record Result(Bitmap Bitmap, float Scale, bool Clipped) : IDisposable
    {
        public void Dispose() => Bitmap.Dispose();
    }

    /// <summary>Ảnh PNG của tem để xem trước.</summary>
    public static byte[] Png(BillRequest bill, string? fontFamily = null)
    {
        // Uses the default Dpi; the using statement releases the bitmap after the PNG bytes are
        // copied out.
        using var r = Render(bill, fontFamily);
        using var ms = new MemoryStream();
        r.Bitmap.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
