/*
 * Validates a label print request in a fixed order and returns the first broken rule as a 400
 * error, or null with every page decoded. `Validate` normalises `Mode` and `Language` in place and
 * cuts `DocumentName` to 60 characters, so callers see the edited request afterwards. It then
 * checks the printer choice, size, media, calibration, copies, tags and each page's bytes.
 * `Fingerprint` hashes the serialized request, so calling it after `Validate` hashes the
 * normalised values.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrintAgent;

/// <summary>
/// Ràng buộc xác thực của bản in tem.
/// Thứ tự kiểm: mode → language → raw+driver → máy in → dpi → kích thước dots → kích thước mm →
/// gap/mediaType/darkness/speed/direction → lề/tỉ lệ/raw → dpi-check → dpi ảnh → copies →
/// pages-array → tag → từng trang theo thứ tự mảng.
/// </summary>
public static partial class LabelRules
{
    /// <summary>
    /// Caps the page count of one job for every language, enforced on `r.Pages.Count`.
    /// </summary>
    public const int MaxPages = 500;                 // in một lần ≤ 500 (mọi ngôn ngữ)
    public const int MaxCopies = 9999;
    public const int MaxDriverCopies = 100;          // driver Windows 0–100
    /// <summary>
    /// A dot count may differ from the size computed from millimetres by at most this many dots.
    /// </summary>
    public const int DpiToleranceDots = 3;
    /// <summary>
    /// Equals 4,194,304 bytes and is compared against the decoded page bytes, not the base64 text.
    /// </summary>
    public const int MaxRawPageBytes = 4 * 1024 * 1024; // 4 MB/trang
    /// <summary>
    /// Requires the whole key to be 8 to 128 characters from letters, digits, dot, underscore,
    /// colon and hyphen.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9._:-]{8,128}$")]
    private static partial Regex KeyPattern();

    /// <summary>Số bản tối đa theo ngôn ngữ.</summary>
    public static int MaxCopiesFor(string language) => language switch
    {
        "driver" => MaxDriverCopies,
        "cpcl" => LabelCpcl.MaxCopies,
        _ => MaxCopies
    };

    /// <summary>
    /// Xác thực yêu cầu in tem trước khi hàng đợi nhận. Mọi lỗi trả về HTTP 400;
    /// khi hợp lệ, các trang đã giải base64 nằm trong <paramref name="pages"/>.
    /// </summary>
    public static LabelError? Validate(LabelPrintRequest r, out List<byte[]> pages)
    {
        // Every rejection shares status 400 and differs only by code and message.
        LabelError Bad(string code, string message) => new(400, code, message);
        // Pages are appended one by one, so after an error this list may still hold the pages
        // decoded before the failing one. Use it only when null is returned.
        pages = [];
        if (r == null) return Bad("LABEL_BAD_REQUEST", "Thiếu nội dung yêu cầu in.");
        if (string.IsNullOrWhiteSpace(r.IdempotencyKey) || !KeyPattern().IsMatch(r.IdempotencyKey))
            return Bad("LABEL_IDEMPOTENCY_KEY", "idempotencyKey bắt buộc: 8–128 ký tự chữ, số, . _ : -");
        // Mode and language are trimmed and lower-cased on the request itself, so later checks and
        // the caller see `image`, `raw` and so on.
        r.Mode = (r.Mode ?? "").Trim().ToLowerInvariant();
        r.Language = (r.Language ?? "").Trim().ToLowerInvariant();
        if (r.Mode is not ("image" or "raw")) return Bad("LABEL_MODE", "mode phải là image hoặc raw.");
        if (r.Language is not ("tspl" or "zpl" or "cpcl" or "driver")) return Bad("LABEL_LANGUAGE", "language phải là tspl, zpl, cpcl hoặc driver.");
        if (r.Mode == "raw" && r.Language == "driver") return Bad("LABEL_MODE", "mode raw chỉ dùng với language tspl, zpl hoặc cpcl.");
        var p = r.Printer;
        var byName = !string.IsNullOrWhiteSpace(p?.Name);
        var byIp = !string.IsNullOrWhiteSpace(p?.Ip);
        // `byName == byIp` rejects both a missing printer name and IP and a request that sets
        // both.
        if (p == null || byName == byIp)
            return Bad("LABEL_PRINTER", "Chọn đúng một máy in: printer.name (máy Windows) hoặc printer.ip (máy LAN).");
        if (byIp)
        {
            if (r.Language == "driver") return Bad("LABEL_PRINTER", "Máy in LAN chỉ in được bằng TSPL, ZPL hoặc CPCL.");
            // Only IPv4 addresses are accepted, and loopback addresses are refused.
            if (!IPAddress.TryParse(p!.Ip, out var addr) || addr.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(addr))
                return Bad("LABEL_PRINTER", "IP máy in tem không hợp lệ.");
            if (p.Port < 1 || p.Port > 65535) return Bad("LABEL_PRINTER", "Cổng máy in 1–65535.");
        }
        if (r.Dpi < 100 || r.Dpi > 1200) return Bad("LABEL_SIZE", "dpi 100–1200.");
        // The upper dot bounds come from `LabelTspl.Dots` for 300 mm wide and 1000 mm high at the
        // request dpi. This is why dpi is range-checked first.
        var maxW = LabelTspl.Dots(300, r.Dpi);
        var maxH = LabelTspl.Dots(1000, r.Dpi);
        if (r.WidthDots < 8 || r.WidthDots > maxW || r.HeightDots < 8 || r.HeightDots > maxH)
            return Bad("LABEL_SIZE", "Kích thước tem (dots) không hợp lệ: rộng ≤ 300 mm, cao ≤ 1000 mm.");
        var wMm = LabelTspl.WidthMm(r);
        var hMm = LabelTspl.HeightMm(r);
        if (wMm < 5 || wMm > 300 || hMm < 5 || hMm > 1000)
            return Bad("LABEL_SIZE", "Kích thước tem phải 5–300 mm (rộng), 5–1000 mm (cao).");
        if (r.GapMm < 0 || r.GapMm > 25 || (r.GapOffsetMm is { } go && (go < 0 || go > 25)))
            return Bad("LABEL_SETTINGS", "GAP 0–25 mm.");
        if (r.MediaType is { } mt && mt.ToLowerInvariant() is not ("roll" or "sheet" or "blackmark" or "continuous"))
            return Bad("LABEL_SETTINGS", "mediaType: roll, sheet, blackmark, continuous.");
        if (r.Darkness is { } dk && (dk < 0 || dk > 15)) return Bad("LABEL_SETTINGS", "darkness (DENSITY) 0–15.");
        if (r.Speed is { } sp && (sp < 1 || sp > 12)) return Bad("LABEL_SETTINGS", "speed 1–12.");
        if (r.Direction is { } dir && (dir < 0 || dir > 1)) return Bad("LABEL_SETTINGS", "direction 0 hoặc 1.");
        // `&&` binds tighter than `||`, so each offset is tested only when it is set.
        if (r.OffsetXmm is { } ox && Math.Abs(ox) > 10 || r.OffsetYmm is { } oy && Math.Abs(oy) > 10)
            return Bad("LABEL_SETTINGS", "Lệch hiệu chuẩn tối đa ±10 mm.");
        if (r.ScaleX is { } sx && (sx < 0.9 || sx > 1.1) || r.ScaleY is { } sy && (sy < 0.9 || sy > 1.1))
            return Bad("LABEL_SETTINGS", "Tỉ lệ X/Y 0,9–1,1.");
        // In raw mode a scale must be absent or exactly 1.0. For example, 1.05 passes the range
        // check above but fails here.
        if (r.Mode == "raw" && (r.ScaleX is not (null or 1.0) || r.ScaleY is not (null or 1.0)))
            return Bad("LABEL_SETTINGS", "mode raw: tỉ lệ X/Y phải áp khi mã hoá lệnh (printer-lang), không áp được ở agent.");
        // When the printer reports its dpi, it must equal the dpi the label was drawn at.
        if (r.PrinterDpi is { } pd && pd != r.Dpi)
            return Bad("LABEL_DPI_MISMATCH", $"Tem vẽ ở {r.Dpi} dpi nhưng máy in là {pd} dpi — vẽ lại đúng DPI máy in (sai DPI làm tem to/nhỏ sai kích thước).");
        // Applies only to image mode on a non-driver language, and checks `r.Dpi` against
        // `PrinterDpis`.
        if (r.Language != "driver" && r.Mode == "image" && Array.IndexOf(PrinterDpis, r.Dpi) < 0)
            return Bad("LABEL_DPI", "DPI máy in tem (TSPL/ZPL/CPCL) phải là 203, 300 hoặc 600.");
        // Each side is checked only when its millimetre size is given. If `Dots(wm, dpi)` is 400,
        // `WidthDots` of 403 passes and 404 fails.
        if (r.Mode == "image" && ((r.WidthMm is { } wm && Math.Abs(r.WidthDots - LabelTspl.Dots(wm, r.Dpi)) > DpiToleranceDots)
                                  || (r.HeightMm is { } hm && Math.Abs(r.HeightDots - LabelTspl.Dots(hm, r.Dpi)) > DpiToleranceDots)))
            return Bad("LABEL_DPI_MISMATCH", $"Ảnh {r.WidthDots}×{r.HeightDots} điểm không khớp khổ {LabelTspl.Num(wMm)}×{LabelTspl.Num(hMm)} mm ở {r.Dpi} dpi (cần {LabelTspl.Dots(wMm, r.Dpi)}×{LabelTspl.Dots(hMm, r.Dpi)}) — ảnh vẽ sai DPI.");
        var maxCopies = MaxCopiesFor(r.Language);
        if (r.Copies < 1 || r.Copies > maxCopies) return Bad("LABEL_COPIES", $"Số bản 1–{maxCopies}.");
        // Raw mode forces `Copies` to 1, and each page's own copies are held to the same rule
        // below.
        if (r.Mode == "raw" && r.Copies != 1) return Bad("LABEL_COPIES", "mode raw: số bản đã nằm trong lệnh (PRINT), copies phải là 1.");
        if (r.Pages == null || r.Pages.Count == 0 || r.Pages.Count > MaxPages)
            return Bad("LABEL_PAGES", $"Cần 1–{MaxPages} trang mỗi job.");
        if (r.DocumentName is { Length: > 60 }) r.DocumentName = r.DocumentName[..60];
        // Tag checks run after the pages check, so `r.Pages` is known to be non-null with 1 to
        // `MaxPages` entries when `itemSeqs` is counted against it.
        if (r.Tag is { } tag)
        {
            if ((tag.ServerJobId is { } sv && sv < 1) || (tag.SubJob is { } sj && (sj < 0 || sj > 100000)))
                return Bad("LABEL_TAG", "tag.serverJobId ≥ 1, tag.subJob 0–100000.");
            if (tag.Origin is { Length: > 40 })
                return Bad("LABEL_TAG", "tag.origin tối đa 40 ký tự.");
            // There must be one list per page, no list may be null or longer than 50, and each
            // number must be 1 to 1000000.
            if (tag.ItemSeqs is { } seqLists && (seqLists.Count != r.Pages.Count
                || seqLists.Any(s => s == null || s.Count > 50 || s.Any(n => n < 1 || n > 1000000))))
                return Bad("LABEL_TAG", "tag.itemSeqs phải có đúng 1 mảng cho mỗi trang, mỗi mảng ≤ 50 số 1–1000000.");
        }
        for (var i = 0; i < r.Pages.Count; i++)
        {
            var page = r.Pages[i];
            // A page without `copies` skips these checks. A set value uses the same language cap
            // as the job.
            if (page?.Copies is { } pc)
            {
                if (pc < 1 || pc > maxCopies) return Bad("LABEL_COPIES", $"Trang {i + 1}: số bản 1–{maxCopies}.");
                if (r.Mode == "raw" && pc != 1) return Bad("LABEL_COPIES", $"Trang {i + 1}: mode raw: số bản đã nằm trong lệnh, copies phải là 1.");
            }
            byte[] raw;
            try
            {
                var b64 = page?.Data ?? "";
                // For a data URL, everything up to and including the first comma is dropped. A
                // `data:` string with no comma is decoded whole.
                var c = b64.StartsWith("data:", StringComparison.Ordinal) ? b64.IndexOf(',') : -1;
                raw = Convert.FromBase64String(c < 0 ? b64 : b64[(c + 1)..]);
            }
            catch (FormatException) { return Bad("LABEL_PAGES", $"Trang {i + 1}: base64 không hợp lệ."); }
            // A zero-length page, including empty or missing data that decodes to nothing, is
            // rejected here.
            if (raw.Length == 0 || raw.Length > MaxRawPageBytes) return Bad("LABEL_PAGES", $"Trang {i + 1}: rỗng hoặc lớn hơn 4 MB.");
            if (r.Mode == "image")
            {
                // A PBM page must match `WidthDots` × `HeightDots` exactly. A PNG is allowed only
                // for the driver language, and its size is not checked.
                if (Pbm.IsPbm(raw))
                {
                    MonoImage img;
                    try { img = Pbm.Parse(raw); }
                    catch (FormatException ex) { return Bad("LABEL_PAGES", $"Trang {i + 1}: {ex.Message}."); }
                    if (img.Width != r.WidthDots || img.Height != r.HeightDots)
                        return Bad("LABEL_PAGES", $"Trang {i + 1}: ảnh {img.Width}×{img.Height} điểm khác khổ {r.WidthDots}×{r.HeightDots}.");
                }
                else if (!(r.Language == "driver" && Pbm.IsPng(raw)))
                    return Bad("LABEL_PAGES", $"Trang {i + 1}: mode image cần PBM P4{(r.Language == "driver" ? " hoặc PNG" : "")}.");
            }
            // Raw-mode pages reach this point with only the base64 and size checks applied.
            pages.Add(raw);
        }
        return null;
    }

    /// <summary>Dấu vân tay SHA-256 (hex) của yêu cầu đã tuần tự hoá JSON.</summary>
    public static string Fingerprint(LabelPrintRequest r) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(r, JsonOptions.Value)));

    /// <summary>
    /// These are the feature names as a fixed list of strings.
    /// </summary>
    public static readonly string[] Features =
    [
        "page-copies", "zpl", "cpcl", "test-print", "calibrate", "printer-profile", "dpi-check",
        "durable-queue", "cancel", "resume", "job-feed", "job-tag", "spool-watch"
    ];
    /// <summary>
    /// Lists the dpi values accepted by the image-mode check in `Validate` for TSPL, ZPL and CPCL.
    /// </summary>
    public static readonly int[] PrinterDpis = [200, 203, 300, 304, 305, 600];
}

/// <summary>Kết quả nhận job: job, lỗi (nếu có) và có đưa vào hàng đợi hay không.</summary>
public sealed record LabelJobAction(LabelJob? Job, LabelError? Error, bool Enqueue = false);
