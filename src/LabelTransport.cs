/*
 * Sends label jobs to a printer: raw command bytes over TCP to a LAN printer or as a RAW document
 * to a Windows print queue, and rendered page images through the printer's driver at the label's
 * size with no margins.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Net;

namespace PrintAgent;

/// <summary>Đường gửi tem thật: máy LAN (TCP), hàng đợi Windows (RAW) hoặc driver.</summary>
public sealed class LabelTransport : ILabelTransport
{
    public void SendRaw(LabelPrinterTarget target, byte[] data, string documentName, CancellationToken cancel)
    {
        if (!string.IsNullOrWhiteSpace(target.Ip))
            TsplPrinter.SendLan(IPAddress.Parse(target.Ip), target.Port, data);
        else
            LabelRawPrinter.Send(target.Name!, data, documentName, SpoolWatchOptions.Default, cancel);
    }

    public void PrintDriver(LabelPrinterTarget target, IReadOnlyList<byte[]> pages, LabelPrintRequest request,
        string documentName, Action spooling)
    {
        using var document = new PrintDocument();
        document.PrinterSettings.PrinterName = target.Name;
        if (!document.PrinterSettings.IsValid)
            throw new NotPrintedException($"Máy in \"{target.Name}\" không tồn tại hoặc chưa được cài đặt", null, LabelItemCode.PrinterUnavailable);
        // Every page is decoded before spooling starts, so a broken page prints nothing.
        var images = pages.Select(p => LabelImages.Load(p, request.Dpi)).ToList();
        try
        {
            document.DocumentName = documentName;
            var size = new PaperSize("Tem", ReceiptRaster.Mm(LabelTspl.WidthMm(request)), ReceiptRaster.Mm(LabelTspl.HeightMm(request)));
            document.DefaultPageSettings.PaperSize = size;
            document.DefaultPageSettings.Margins = new(0, 0, 0, 0);
            document.DefaultPageSettings.Landscape = false;
            document.OriginAtMargins = false;
            document.PrinterSettings.Copies = (short)request.Copies;
            var next = 0;
            document.PrintPage += (_, e) =>
            {
                // Page units are hundredths of an inch, the same as the paper size; libgdiplus takes
                // them as points, save in DrawImage given a destination rectangle alone, hence the
                // source rectangle.
                if (!OperatingSystem.IsWindows()) e.Graphics!.ScaleTransform(0.72f, 0.72f);
                var image = images[next++];
                e.Graphics!.DrawImage(image, new RectangleF(0, 0, size.Width, size.Height), new RectangleF(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
                e.HasMorePages = next < images.Count;
            };
            document.PrintController = new StandardPrintController();
            spooling();
            document.Print();
        }
        finally
        {
            foreach (var image in images) image.Dispose();
        }
    }
}
