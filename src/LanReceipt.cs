/*
 * Checks a LAN printer address and turns a job's receipt image into ESC/POS bytes for a roll
 * printer. Every rejection throws NotPrintedException with the code PRINTER_UNAVAILABLE, so the
 * caller handles a bad address, wrong paper and a broken image the same way.
 */
using System.Net;
using System.Net.Sockets;

namespace PrintAgent;

/// <summary>The pieces the LAN branch needs, kept pure so they can be tested without a printer.</summary>
public static class LanReceipt
{
    /// <summary>
    /// Accept exactly one thing: a numeric IPv4 address that points off this machine.
    /// Hostnames are deliberately not resolved — a name that resolves differently later
    /// is how this guard gets bypassed.
    /// </summary>
    public static IPAddress Address(string? ip, int port)
    {
        if (!IPAddress.TryParse(ip?.Trim(), out var a) || a.AddressFamily != AddressFamily.InterNetwork
            || IPAddress.IsLoopback(a) || a.Equals(IPAddress.Any))
            throw new NotPrintedException($"IP máy in LAN \"{ip}\" không hợp lệ", null, "PRINTER_UNAVAILABLE");
        // For example, port 0 or 65536 is rejected and 9100 passes.
        if (port is < 1 or > 65535)
            throw new NotPrintedException($"Cổng máy in LAN {port} không hợp lệ", null, "PRINTER_UNAVAILABLE");
        return a;
    }

    /// <summary>
    /// <para>The receipt rendered for a raw, cut-capable printer.</para>
    /// <para>A network printer does not rasterise for us, so the receipt image is sent
    /// as ESC/POS raster data.</para>
    /// </summary>
    public static byte[] EscPos(Job job, string paper, double offsetMm, bool cut)
    {
        // Paper is checked before the image, so wrong paper is reported even when the job has no
        // image.
        if (!ReceiptRaster.IsRoll(paper))
            throw new NotPrintedException($"Máy in LAN chỉ in khổ 58mm / 80mm (mẫu đang là {paper})",
                null, "PRINTER_UNAVAILABLE");

        // The job's own image wins; otherwise the bill's base64 raster.
        var png = job.Bill?.RasterBase64;
        if (job.Image == null && string.IsNullOrWhiteSpace(png))
            throw new NotPrintedException("Phiếu không có ảnh để in ra máy in LAN — cập nhật máy chủ / web rồi in lại",
                null, "PRINTER_UNAVAILABLE");
        System.Drawing.Bitmap raw;
        try
        {
            // When job.Image is null, the check above has already ensured that png is not blank.
            raw = job.Image != null ? ReceiptRaster.Load(job.Image) : ReceiptRaster.Load(png);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or System.Runtime.InteropServices.ExternalException)
        {
            // Only decoding errors are wrapped, with the original kept as the inner exception; any
            // other exception propagates unchanged.
            throw new NotPrintedException("Ảnh phiếu hỏng, không in được ra máy in LAN", ex, "PRINTER_UNAVAILABLE");
        }
        // The bitmap is disposed after rendering, whether or not EscPos throws.
        using (raw)
        {
            // Printer dots, not CSS pixels.
            return ReceiptRaster.EscPos(raw, ReceiptRaster.Dots(paper), offsetMm, cut);
        }
    }
}
