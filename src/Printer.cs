/*
 * Prints one queued bill, kitchen ticket, receipt or bill label. A label goes to the LAN label
 * printer, as TSPL to a label printer's Windows queue, or rendered through the driver. A receipt
 * goes as ESC/POS to a LAN printer, as ESC/POS to a thermal printer's Windows queue, or as an
 * image through the driver. A bill that carries only blocks is first drawn into that image.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace PrintAgent;

public static class Printer
{
    public static void Print(Job job, string? printer, IConfiguration config, ILogger log)
    {
        var bill = job.Bill;
        var paper = bill?.BlocksJson?.PaperSize ?? "80mm";
        var offset = bill?.BillOffsetXMm ?? 0;
        if (bill != null && (job.DocumentType.Equals("label", StringComparison.OrdinalIgnoreCase) || LabelRenderer.IsSize(paper)))
        {
            if (!string.IsNullOrWhiteSpace(bill.LabelPrinterIp)) { TsplPrinter.Print(bill, config); return; }
            if (string.IsNullOrWhiteSpace(printer)) throw new NotPrintedException("Chưa chọn máy in tem");
            if (TsplPrinter.UsesTsplOverUsb(bill, printer)) { TsplPrinter.PrintUsb(bill, printer, config); return; }
            var (width, height) = LabelRenderer.SizeMm(paper);
            new LabelTransport().PrintDriver(new LabelPrinterTarget { Name = printer }, [LabelRenderer.Png(bill, config["Agent:Font"])],
                new LabelPrintRequest { WidthMm = width, HeightMm = height, Dpi = LabelRenderer.Dpi }, "POS Mobile tem ly", () => { });
            return;
        }
        if (!string.IsNullOrWhiteSpace(bill?.PrinterIp))
        {
            TsplPrinter.SendLan(LanReceipt.Address(bill.PrinterIp, bill.PrinterPort), bill.PrinterPort, LanReceipt.EscPos(job, paper, offset, cut: true));
            return;
        }
        if (string.IsNullOrWhiteSpace(printer)) throw new NotPrintedException("Chưa chọn máy in cho phiếu " + job.DocumentType);
        using var image = job.Image != null ? ReceiptRaster.Load(job.Image)
            : !string.IsNullOrWhiteSpace(bill?.RasterBase64) ? ReceiptRaster.Load(bill.RasterBase64)
            : bill != null ? Draw(bill, paper, config["Agent:Font"])
            : throw new NotPrintedException("Phiếu không có nội dung để in");
        var document = "POS Mobile " + job.DocumentType;
        if (ReceiptRaster.UseEscPos(config["Agent:ReceiptMode"], printer))
            LabelRawPrinter.Send(printer, ReceiptRaster.EscPos(image, ReceiptRaster.Dots(paper), offset, cut: true), document,
                SpoolWatchOptions.Default, CancellationToken.None);
        else
        {
            // A PDF printer would ask where to save; the file goes to the data folder instead.
            string? file = null;
            if (printer.Contains("PDF", StringComparison.OrdinalIgnoreCase))
                file = Path.Combine(Directory.CreateDirectory(Path.Combine(AgentPaths.Data(config), "pdf")).FullName, $"{job.Id}.pdf");
            ReceiptRaster.PrintGdi(image, paper, offset, printer, file, document);
        }
        log.LogInformation("Job {Id} sent to {Printer}", job.Id, printer);
    }

    /// <summary>
    /// Draws the bill's blocks at receipt resolution, the paper's dot width wide and as tall as the
    /// content: text in each block's style, dividers, and the logo, QR and barcode images.
    /// </summary>
    public static Bitmap Draw(BillRequest bill, string paper, string? fontFamily)
    {
        var lines = ContentBuilder.Build(bill);
        var family = string.IsNullOrWhiteSpace(fontFamily) ? "Arial" : fontFamily;
        int width = ReceiptRaster.Dots(paper), dpi = ReceiptRaster.Dpi;
        // An image that does not decode is left out rather than failing the whole bill.
        var images = lines.Select(l =>
        {
            if (l.Kind != "image") return null;
            try { return ReceiptRaster.Load(l.Text); }
            catch (Exception ex) when (ex is FormatException or ArgumentException or System.Runtime.InteropServices.ExternalException) { return null; }
        }).ToList();
        float Layout(Graphics g, bool draw)
        {
            float y = 0;
            for (var i = 0; i < lines.Count; i++)
            {
                var ln = lines[i];
                if (ln.Kind == "divider")
                {
                    if (draw) g.DrawLine(Pens.Black, 0, y + 3, width, y + 3);
                    y += 7;
                }
                else if (images[i] is { } img)
                {
                    // Wider images shrink to the paper; the block's alignment places the rest.
                    int w = Math.Min(width, img.Width), h = img.Height * w / img.Width;
                    float x = ln.Style.Align.ToLowerInvariant() switch { "center" => (width - w) / 2f, "right" => width - w, _ => 0 };
                    if (draw) g.DrawImage(img, x, y, w, h);
                    y += h + 1;
                }
                else if (ln.Kind == "text")
                {
                    using var font = LabelRenderer.FontFor(ln.Style, family, 1f, dpi);
                    using var format = LabelRenderer.FormatFor(ln.Style);
                    var size = g.MeasureString(ln.Text.Length == 0 ? " " : ln.Text, font, width, format);
                    if (draw) g.DrawString(ln.Text, font, Brushes.Black, new RectangleF(0, y, width, size.Height + 1), format);
                    y += size.Height + 1;
                }
            }
            return y;
        }
        try
        {
            float height;
            using (var scratch = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(scratch))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                height = Layout(g, false);
            }
            var bitmap = new Bitmap(width, Math.Max(1, (int)Math.Ceiling(height)), PixelFormat.Format24bppRgb);
            bitmap.SetResolution(dpi, dpi);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                g.Clear(Color.White);
                Layout(g, true);
            }
            return bitmap;
        }
        finally
        {
            foreach (var img in images) img?.Dispose();
        }
    }
}
