/*
 * Turns an app-supplied receipt image into printer output by one of two paths. EscPos thresholds
 * it with Bits into a packed 1-bit bitmap and wraps that in ESC/POS raster commands. PrintGdi
 * scales the same image to the same dot width and prints it page by page through the Windows print
 * system. UseEscPos picks the path from a mode setting or the printer name, and Dots and IsRoll
 * translate the paper setting. Both paths use ScaledHeight, so one image yields the same row count
 * either way.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace PrintAgent;

/// <summary>
/// Rasterizes a bill/kitchen image (sent by the app) into 1-bit bytes
/// and submits them to the printer: native ESC/POS for thermal printers, and
/// GDI at thermal resolution (203 DPI) for office/laser printers where ESC/POS
/// text would come out as escaped garbage.
/// </summary>
public static class ReceiptRaster
{
    public const int Dpi = 203;
    /// <summary>
    /// Rows per GS v 0 block; taller images are sent as several blocks.
    /// </summary>
    private const int Band = 240;

    public static bool IsRoll(string? paper) => paper?.Trim().ToLowerInvariant() is "58mm" or "80mm";

    /// <summary>
    /// Anything other than 58mm, including null or an unknown size, gets the 576-dot width.
    /// </summary>
    public static int Dots(string? paper) => paper?.Trim().ToLowerInvariant() == "58mm" ? 384 : 576;

    /// <summary>Decodes a data URL or raw base64 string into a bitmap.</summary>
    public static Bitmap Load(string dataUrlOrBase64)
    {
        // Everything up to the first comma is dropped, so a data URL header is ignored; invalid
        // base64 throws FormatException.
        var base64 = dataUrlOrBase64.Contains(',') ? dataUrlOrBase64[(dataUrlOrBase64.IndexOf(',') + 1)..] : dataUrlOrBase64;
        return Load(Convert.FromBase64String(base64));
    }

    /// <summary>
    /// Keeps the aspect ratio at the target width, never below 1 row; for example an 800 × 1200
    /// image at 576 dots gives 864 rows.
    /// </summary>
    private static int ScaledHeight(Image source, int dots) =>
        Math.Max(1, (int)Math.Round((double)source.Height * dots / source.Width));

    public static Bitmap Load(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        using var image = Image.FromStream(stream);
        // Copy the pixels so the stream and decoded image can be released.
        return new Bitmap(image);
    }

    /// <summary>Scales to the paper width, applies print offset as a left margin, and thresholds to 1 bit.</summary>
    public static (byte[] Area, int Height) Bits(Bitmap source, int dots, double offsetMm)
    {
        var height = ScaledHeight(source, dots);
        using var bitmap = new Bitmap(dots, height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            // Transparent pixels would otherwise composite over black and print
            // as solid black blocks.
            graphics.Clear(Color.White);
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            // The offset is clamped to ±5 mm before conversion, and the image is drawn shifted by
            // that many dots; whatever moves past either edge is cut off.
            var left = LabelRenderer.Dots(Math.Clamp(offsetMm, -5, 5), Dpi);
            graphics.DrawImage(source, new Rectangle(left, 0, dots, height));
        }

        // Both dot widths are multiples of 8, so each row packs into exactly dots / 8 bytes with
        // no remainder.
        var stride = dots / 8;
        var area = new byte[stride * height];
        var data = bitmap.LockBits(new Rectangle(0, 0, dots, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            // One locked row is copied at a time; the absolute stride keeps the buffer a full row
            // long even when the stride is negative.
            var row = new byte[Math.Abs(data.Stride)];
            for (var y = 0; y < height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (var x = 0; x < dots; x++)
                {
                    var i = x * 3;
                    // A pixel prints when its three channels sum below 384, an average under 128;
                    // bits are packed most significant first, so x = 10 sets mask 0x20 in byte 1
                    // of its row.
                    if (row[i] + row[i + 1] + row[i + 2] < 3 * 128) area[y * stride + x / 8] |= (byte)(0x80 >> x % 8);
                }
            }
        }
        finally { bitmap.UnlockBits(data); }
        return (area, height);
    }

    /// <summary>ESC/POS band raster (GS v 0), followed by a feed and an optional cut.</summary>
    public static byte[] EscPos(Bitmap source, int dots, double offsetMm, bool cut)
    {
        var (area, height) = Bits(source, dots, offsetMm);
        var stride = dots / 8;
        using var stream = new MemoryStream();
        // ESC @ resets the printer before the image.
        stream.Write([0x1b, 0x40]);
        for (var offset = 0; offset < height; offset += Band)
        {
            // For 864 rows this sends blocks of 240, 240, 240 and 144; each header gives the width
            // in bytes and the row count as little-endian pairs.
            var rows = Math.Min(Band, height - offset);
            stream.Write([0x1d, 0x76, 0x30, 0x00, (byte)(stride & 0xff), (byte)(stride >> 8), (byte)(rows & 0xff), (byte)(rows >> 8)]);
            stream.Write(area, offset * stride, rows * stride);
        }
        // With cut: feed 4 lines, then GS V 66 0 to feed and cut; without it, the printer only
        // feeds 5 lines.
        stream.Write(cut ? [0x1b, 0x64, 4, 0x1d, 0x56, 0x42, 0x00] : [0x1b, 0x64, 5]);
        return stream.ToArray();
    }

    /// <summary>Thermal printing on an ordinary printer: image fitted to width at 203 DPI.</summary>
    public static void PrintGdi(Bitmap source, string paper, double offsetMm, string printer, string? fileName, string documentName)
    {
        using var document = new PrintDocument();
        document.PrinterSettings.PrinterName = printer;
        // An unknown printer fails before anything is sent, with NotPrintedException, which the
        // queue uses to tell a label that surely did not print from one that might have.
        if (!document.PrinterSettings.IsValid)
            throw new NotPrintedException($"Máy in \"{printer}\" không tồn tại hoặc chưa được cài đặt", null, "PRINTER_UNAVAILABLE");
        if (fileName is not null)
        {
            document.PrinterSettings.PrintToFile = true;
            document.PrinterSettings.PrintFileName = fileName;
        }
        document.DocumentName = documentName;

        // Paper sizes are in hundredths of an inch, so 80 mm is 315 and 58 mm is 228; the tallest
        // installed size within 12 of that width wins, else a custom size 297 mm long.
        var paperMm = paper.Trim().ToLowerInvariant() == "58mm" ? 58 : 80;
        var paperSize = document.PrinterSettings.PaperSizes.Cast<PaperSize>()
            .Where(p => Math.Abs(p.Width - Mm(paperMm)) <= 12).OrderByDescending(p => p.Height).FirstOrDefault();
        document.DefaultPageSettings.PaperSize = paperSize
            ?? new PaperSize($"{paperMm}mm", Mm(paperMm), Mm(297));
        document.DefaultPageSettings.Margins = new(0, 0, 0, 0);
        document.DefaultPageSettings.Landscape = false;
        document.OriginAtMargins = false;

        var dots = Dots(paper);
        var height = ScaledHeight(source, dots);
        using var fitted = new Bitmap(source, dots, height);
        fitted.SetResolution(Dpi, Dpi);
        var offset = 0;
        document.PrintPage += (_, e) =>
        {
            var graphics = e.Graphics ?? throw new InvalidOperationException("Graphics unavailable");
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            var area = e.PageSettings.PrintableArea;
            // Printing through libgdiplus reports no printable area and takes page units as points
            // rather than hundredths of an inch.
            if (area.IsEmpty) area = e.PageBounds;
            if (!OperatingSystem.IsWindows()) graphics.ScaleTransform(0.72f, 0.72f);
            // Stay within the printer's printable width.
            var scale = Math.Min(area.Width, dots * 100f / Dpi);
            // Positive offset moves right, negative moves left.
            var shift = (float)(Math.Clamp(offsetMm, -5, 5) / 25.4 * 100);
            // A page shows no more image than its printable height; the rest
            // continues on following pages.
            var visible = Math.Max(1, (int)Math.Floor(area.Height * dots / scale));
            // Example: 576 dots give a width of about 283.7 hundredths; with a printable height of
            // 1100, about 2233 rows fit, so a 3000-row image spans two pages.
            var rows = Math.Min(visible, height - offset);
            graphics.DrawImage(fitted, new RectangleF(shift, 0, scale, rows * scale / dots), new RectangleF(0, offset, dots, rows), GraphicsUnit.Pixel);
            // The offset lives outside the handler and carries across PrintPage calls, which is
            // how each page resumes where the last one stopped.
            offset += rows;
            e.HasMorePages = offset < height;
        };
        // StandardPrintController prints without the progress dialog the default controller shows.
        document.PrintController = new StandardPrintController();
        document.Print();
    }

    /// <summary>
    /// In auto mode ESC/POS is used unless the printer name contains one of the listed words; a
    /// name containing PDF, for example, goes through GDI.
    /// </summary>
    public static bool UseEscPos(string? mode, string printer) => (mode ?? "auto").Trim().ToLowerInvariant() switch
    {
        "gdi" => false,
        "escpos" => true,
        _ => !Regex.IsMatch(printer, @"PDF|XPS|OneNote|Fax|Print to", RegexOptions.IgnoreCase)
    };

    /// <summary>
    /// Millimetres to hundredths of an inch, rounded; 297 mm gives 1169.
    /// </summary>
    internal static int Mm(double mm) => (int)Math.Round(mm / 25.4 * 100);
}
