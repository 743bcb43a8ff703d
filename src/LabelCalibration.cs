/*
 * Turns two caller requests into an ordinary LabelPrintRequest. A ruler test print becomes an
 * image job through LabelRuler and Pbm. A calibration or feed command becomes a raw job holding
 * TSPL, ZPL or CPCL command bytes. Both builders check their input first and return a 400
 * LabelError rather than throwing. CommandBytes reports unsupported combinations with
 * ArgumentException, which BuildCalibrate turns into an error. When the caller gives no
 * idempotency key, a generated key is used.
 */
using System.Linq;
using System.Text;

namespace PrintAgent;

// Hiệu chuẩn (dò khe), in thử (tem thước).
/// <summary>Yêu cầu IN THỬ (tem thước).</summary>
public sealed class LabelTestPrintRequest
{
    public string? IdempotencyKey { get; set; }
    public LabelPrinterTarget? Printer { get; set; }

    public int? PrinterDpi { get; set; }

    public string Language { get; set; } = "tspl";
    public int Dpi { get; set; } = 203;
    public double WidthMm { get; set; } = 50.0;
    public double HeightMm { get; set; } = 30.0;
    public double GapMm { get; set; } = 2.0;
    /// <summary>
    /// Optional fields left null are copied as null into the print request built from this one.
    /// </summary>
    public double? GapOffsetMm { get; set; }
    public string? MediaType { get; set; }
    public int? Darkness { get; set; }
    public double? Speed { get; set; }
    public int? Direction { get; set; }
    public double? OffsetXmm { get; set; }
    public double? OffsetYmm { get; set; }
    public double? ScaleX { get; set; }
    public double? ScaleY { get; set; }
    public int Copies { get; set; } = 1;

    /// <summary>Loại tem in thử: "ruler" (mặc định).</summary>
    public string? Kind { get; set; }
}

public sealed class LabelCalibrateRequest
{
    public string? IdempotencyKey { get; set; }
    public LabelPrinterTarget? Printer { get; set; }
    public string Language { get; set; } = "tspl";
    public string Command { get; set; } = "autodetect";
    public int Dpi { get; set; } = 203;
    public string? MediaType { get; set; }
    public double? WidthMm { get; set; }
    public double? HeightMm { get; set; }
    public double? GapMm { get; set; }
    public double? GapOffsetMm { get; set; }
}

public static class LabelCalibration
{
    /// <summary>
    /// Only these two command names pass BuildCalibrate; CommandBytes treats any command other than
    /// autodetect as a feed.
    /// </summary>
    public static readonly string[] Commands = ["autodetect", "feed"];

    /// <summary>
    /// The key is prefix, "-", 14 timestamp digits, "-" and 32 hex characters, which totals
    /// prefix.Length + 48 (53 for "ruler"). The 128 cap shortens it only when the prefix is longer
    /// than 80 characters.
    /// </summary>
    private static string NewKey(string prefix)
        => $"{prefix}-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}"[..Math.Min(128, prefix.Length + 48)];

    private static LabelError Bad(string code, string message) => new(400, code, message);

    /// <summary>Tem thước → yêu cầu IN ẢNH thường (qua toàn bộ đường cũ).</summary>
    public static (LabelPrintRequest? Req, LabelError? Error) BuildTestPrint(LabelTestPrintRequest t)
    {
        if (t == null) return (null, Bad("LABEL_BAD_REQUEST", "Thiếu nội dung yêu cầu in thử."));
        if (!string.IsNullOrEmpty(t.Kind) && !t.Kind.Equals("ruler", StringComparison.OrdinalIgnoreCase))
            return (null, Bad("LABEL_TEST_KIND", "kind chỉ nhận \"ruler\" (tem thước)."));
        // The pattern also rejects NaN, because NaN fails both comparisons.
        if (t.WidthMm is not (>= 5 and <= 300) || t.HeightMm is not (>= 5 and <= 1000))
            return (null, Bad("LABEL_SIZE", "Kích thước tem phải 5–300 mm (rộng), 5–1000 mm (cao)."));
        if (t.Dpi is < 100 or > 1200) return (null, Bad("LABEL_SIZE", "dpi 100–1200."));
        var img = LabelRuler.Render(t.WidthMm, t.HeightMm, t.Dpi);
        var req = new LabelPrintRequest
        {
            IdempotencyKey = string.IsNullOrWhiteSpace(t.IdempotencyKey) ? NewKey("ruler") : t.IdempotencyKey,
            Printer = t.Printer, Mode = "image", Language = (t.Language ?? "").Trim().ToLowerInvariant(),
            Dpi = t.Dpi, PrinterDpi = t.PrinterDpi, WidthDots = img.Width, HeightDots = img.Height,
            WidthMm = t.WidthMm, HeightMm = t.HeightMm, GapMm = t.GapMm, GapOffsetMm = t.GapOffsetMm,
            MediaType = t.MediaType, Darkness = t.Darkness, Speed = t.Speed, Direction = t.Direction,
            OffsetXmm = t.OffsetXmm, OffsetYmm = t.OffsetYmm,
            ScaleX = t.ScaleX, ScaleY = t.ScaleY,
            Copies = t.Copies, DocumentName = "POS Mobile tem thuoc " + LabelRuler.Title(t.WidthMm, t.HeightMm, t.Dpi),
            Pages = [Convert.ToBase64String(Pbm.Encode(img))],
        };
        return (req, null);
    }

    /// <summary>Gói lệnh cho HÃNG máy (TSPL/ZPL/CPCL) — thuần, test.</summary>
    public static byte[] CommandBytes(string language, string command, string? mediaType, int dpi,
        double? widthMm, double? heightMm, double? gapMm, double? gapOffsetMm)
    {
        string type = (mediaType ?? "").ToLowerInvariant();
        bool auto = command == "autodetect";
        // Continuous paper has no gap or mark to find, so autodetect is refused here before any
        // language-specific builder runs.
        if (auto && type == "continuous")
            throw new ArgumentException("Giấy liên tục không có khe/vạch đen để dò.");
        // Language must already be lowercase and trimmed, because matching is exact;
        // BuildCalibrate normalizes it first.
        string text = language switch
        {
            "tspl" => BuildTspl(command, type, widthMm, heightMm, gapMm, gapOffsetMm, auto),
            "zpl" => BuildZpl(command, type, auto),
            "cpcl" => BuildCpcl(command, dpi, heightMm, mediaType, auto),
            _ => throw new ArgumentException("Hiệu chuẩn chỉ hỗ trợ máy in lệnh TSPL, ZPL hoặc CPCL (máy qua driver: dùng công cụ của hãng)."),
        };
        return Encoding.ASCII.GetBytes(text);
    }

    private static string BuildTspl(string command, string type, double? widthMm, double? heightMm,
        double? gapMm, double? gapOffsetMm, bool auto)
    {
        var sb = new StringBuilder();
        // SIZE and GAP/BLINE are sent only when both width and height are given; otherwise only
        // the final command line goes out.
        if (widthMm.HasValue && heightMm.HasValue)
        {
            sb.Append($"SIZE {LabelTspl.Num(widthMm.Value)} mm,{LabelTspl.Num(heightMm.Value)} mm\r\n");
            // Continuous media forces a 0 gap, and any other type defaults to 2 mm when no gap is
            // given. Black-mark media uses BLINE instead of GAP.
            double gap = type == "continuous" ? 0 : gapMm ?? 2.0;
            double offs = gapOffsetMm ?? 0;
            sb.Append(type == "blackmark" ? $"BLINE {LabelTspl.Num(gap)} mm,{LabelTspl.Num(offs)} mm\r\n"
                                          : $"GAP {LabelTspl.Num(gap)} mm,{LabelTspl.Num(offs)} mm\r\n");
        }
        sb.Append(!auto ? "FORMFEED\r\n" : type == "blackmark" ? "BLINEDETECT\r\n" : "GAPDETECT\r\n");
        return sb.ToString();
    }

    private static string BuildZpl(string command, string type, bool auto)
        => !auto ? "~PH\n" : (type.Length > 0 ? "^XA\n^MN" + (type == "blackmark" ? "M" : "Y") + "\n^XZ\n" : "") + "~JC\n";

    private static string BuildCpcl(string command, int dpi, double? heightMm, string? mediaType, bool auto)
    {
        int res = LabelCpcl.Resolution(dpi);
        // Feed prints one blank page whose height is the label height in dots, or 0 when no height
        // is given. FORM is left out for continuous media.
        if (!auto)
            return $"! 0 {res} {res} {(heightMm.HasValue ? LabelTspl.Dots(heightMm.Value, dpi) : 0)} 1\r\n"
                 + (((mediaType ?? "").ToLowerInvariant() == "continuous") ? "" : "FORM\r\n")
                 + "PRINT\r\n";
        // Autodetect sets the sense mode to "bar" for blackmark and to "gap" for any other or
        // missing type, then starts calibration.
        return "! U1 setvar \"media.sense_mode\" \"" + ((mediaType ?? "").ToLowerInvariant() == "blackmark" ? "bar" : "gap") + "\"\r\n"
             + "! U1 do \"media.calibrate\" \"\"\r\n";
    }

    /// <summary>Lệnh hiệu chuẩn → yêu cầu IN THÔ typed.</summary>
    public static (LabelPrintRequest? Req, LabelError? Error) BuildCalibrate(LabelCalibrateRequest c)
    {
        if (c == null) return (null, Bad("LABEL_BAD_REQUEST", "Thiếu nội dung yêu cầu hiệu chuẩn."));
        string cmd = (c.Command ?? "").Trim().ToLowerInvariant();
        if (!Commands.Contains(cmd))
            return (null, Bad("LABEL_CALIBRATE_COMMAND", "command phải là autodetect (dò khe) hoặc feed (đẩy 1 tem)."));
        string lang = (c.Language ?? "").Trim().ToLowerInvariant();
        if (lang != "tspl" && lang != "zpl" && lang != "cpcl")
            return (null, Bad("LABEL_CALIBRATE_UNSUPPORTED",
                "Hiệu chuẩn chỉ hỗ trợ máy in lệnh TSPL, ZPL hoặc CPCL (máy qua driver: dùng công cụ của hãng)."));
        if (c.MediaType != null && c.MediaType.ToLowerInvariant() is not ("roll" or "sheet" or "blackmark" or "continuous"))
            return (null, Bad("LABEL_SETTINGS", "mediaType: roll, sheet, blackmark, continuous."));
        if (c.Dpi is < 100 or > 1200) return (null, Bad("LABEL_SIZE", "dpi 100–1200."));
        // && binds tighter than ||, so each size is checked only when it is present; a missing
        // width or height passes.
        if (c.WidthMm is double w && w is not (>= 5 and <= 300) || c.HeightMm is double h && h is not (>= 5 and <= 1000))
            return (null, Bad("LABEL_SIZE", "Kích thước tem phải 5–300 mm (rộng), 5–1000 mm (cao)."));
        // A null GapOffsetMm matches neither comparison and passes.
        if (c.GapMm is double g && g is not (>= 0 and <= 25) || c.GapOffsetMm is > 25 or < 0)
            return (null, Bad("LABEL_SETTINGS", "GAP 0–25 mm."));
        byte[] cmdBytes;
        try
        {
            cmdBytes = CommandBytes(lang, cmd, c.MediaType, c.Dpi, c.WidthMm, c.HeightMm, c.GapMm, c.GapOffsetMm);
        }
        catch (ArgumentException ex) { return (null, Bad("LABEL_CALIBRATE_UNSUPPORTED", ex.Message)); }
        var req = new LabelPrintRequest
        {
            IdempotencyKey = string.IsNullOrWhiteSpace(c.IdempotencyKey) ? NewKey("cal") : c.IdempotencyKey,
            Printer = c.Printer, Mode = "raw", Language = lang, Dpi = c.Dpi,
            WidthDots = LabelTspl.Dots(c.WidthMm ?? 50, c.Dpi), HeightDots = LabelTspl.Dots(c.HeightMm ?? 30, c.Dpi),
            WidthMm = c.WidthMm ?? 50, HeightMm = c.HeightMm ?? 30, GapMm = c.GapMm ?? 2, GapOffsetMm = c.GapOffsetMm,
            MediaType = c.MediaType, Copies = 1, DocumentName = cmd == "feed" ? "POS Mobile day giay" : "POS Mobile do khe",
            Pages = [Convert.ToBase64String(cmdBytes)],
        };
        return (req, null);
    }
}
