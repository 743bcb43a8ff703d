/*
 * Builds a label printer command stream for one order label and delivers it either over TCP to a
 * LAN printer or through the raw spooler for a USB printer. Commands checks the printer settings,
 * has LabelRenderer render the label into a bitmap, and wraps the packed bits in SIZE, GAP,
 * DIRECTION, DENSITY, SPEED and BITMAP commands followed by PRINT. Print checks the IP before
 * SendLan, and UsesTsplOverUsb decides whether a USB printer takes this path.
 */
using Microsoft.Extensions.Configuration;
using System.Net;
using System.Net.Sockets;

namespace PrintAgent;

public static class TsplPrinter
{
    public static byte[] Commands(BillRequest bill, IConfiguration config)
    {
        // Settings are checked before rendering, so a bad port, gap, density or speed never
        // produces a bitmap and is reported as PrinterUnavailable.
        if (bill.LabelPrinterPort is < 1 or > 65535
            || bill.LabelGapMm < 0 || bill.LabelGapMm > 10
            || bill.LabelDensity < 0 || bill.LabelDensity > 15
            || bill.LabelSpeed is < 1 or > 6)
            throw new NotPrintedException("Thông số máy in tem không hợp lệ (cổng, GAP 0–10, DENSITY 0–15, SPEED 1–6)",
                code: LabelItemCode.PrinterUnavailable);
        var (width, height) = LabelRenderer.SizeMm(bill.BlocksJson?.PaperSize);
        using var rendered = LabelRenderer.Render(bill, config["Agent:Font"], LabelRenderer.Dpi);
        var bitmap = LabelRenderer.ToTsplBits(rendered.Bitmap);
        // A missing setting defaults to 1 and anything else is clamped, so 5 becomes 1 and -2
        // becomes 0.
        var direction = Math.Clamp(config.GetValue("Agent:TsplDirection", 1), 0, 1);
        using var stream = new MemoryStream();
        void Write(string text)
        {
            var data = System.Text.Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }
        // The BITMAP width is given in bytes per row, so a 384-pixel-wide render gives 48.
        Write($"SIZE {width} mm,{height} mm\r\nGAP {bill.LabelGapMm} mm,0 mm\r\n" +
              $"DIRECTION {direction}\r\nREFERENCE 0,0\r\nDENSITY {bill.LabelDensity}\r\nSPEED {bill.LabelSpeed}\r\n" +
              $"CLS\r\nBITMAP 0,0,{rendered.Bitmap.Width / 8},{rendered.Bitmap.Height},0,");
        // The packed bitmap bytes go in unchanged between the ASCII header and the trailing line
        // break, not through the ASCII encoder.
        stream.Write(bitmap, 0, bitmap.Length);
        Write("\r\nPRINT 1,1\r\n");
        return stream.ToArray();
    }

    public static void Print(BillRequest bill, IConfiguration config)
    {
        // Only a parsable, non-loopback IPv4 address is accepted.
        if (!IPAddress.TryParse(bill.LabelPrinterIp, out var address)
            || address.AddressFamily != AddressFamily.InterNetwork
            || IPAddress.IsLoopback(address))
            throw new NotPrintedException("IP máy in tem không hợp lệ", code: LabelItemCode.PrinterUnavailable);
        SendLan(address, bill.LabelPrinterPort, Commands(bill, config));
    }

    public static void SendLan(IPAddress address, int port, byte[] data)
    {
        using var client = new TcpClient();
        try
        {
            // If the connect does not finish within 5 seconds, Wait returns false and the code
            // throws; a failed connect shows up as an AggregateException from Wait and is wrapped
            // below.
            if (!client.ConnectAsync(address, port).Wait(TimeSpan.FromSeconds(5)))
                throw new NotPrintedException($"Không kết nối được máy in tem {address}:{port}", code: LabelItemCode.PrinterUnavailable);
        }
        catch (AggregateException exception)
        {
            throw new NotPrintedException($"Không kết nối được máy in tem {address}:{port}", exception, LabelItemCode.PrinterUnavailable);
        }
        using var network = client.GetStream();
        // A write that blocks for more than 10 seconds throws instead of hanging.
        network.WriteTimeout = 10000;
        network.Write(data, 0, data.Length);
        network.Flush();
    }

    public static void PrintUsb(BillRequest bill, string printer, IConfiguration config) =>
        LabelRawPrinter.Send(printer, Commands(bill, config), "POS Mobile tem ly", SpoolWatchOptions.Default, CancellationToken.None);

    /// <summary>
    /// A blank name or a PDF printer always uses the GDI path; an explicit mode of "tspl" or "gdi"
    /// wins; otherwise the printer name decides, so "XP-365B" matches xp-?\d{3}.
    /// </summary>
    public static bool UsesTsplOverUsb(BillRequest bill, string printer)
    {
        if (string.IsNullOrWhiteSpace(printer) || printer.Contains("Print to PDF", StringComparison.OrdinalIgnoreCase))
            return false;
        return (bill.LabelUsbMode ?? "").Trim().ToLowerInvariant() switch
        {
            "tspl" => true,
            "gdi" => false,
            _ => System.Text.RegularExpressions.Regex.IsMatch(
                printer,
                @"xprinter|xp-?\d{3}|\btsc\b|gprinter|gp-?\d{4}|tspl",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase),
        };
    }
}
