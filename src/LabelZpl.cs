/*
 * Builds one ZPL ^XA…^XZ block per page with the image as a ^GFA hex graphic, plus an optional ~SD
 * darkness header. RowHex turns each row into hex, CompressRow shortens it against the previous
 * row, and GraphicData joins the rows. Offsets use LabelTspl.Dots and Pbm.Crop, just as the TSPL
 * builder does.
 */
using System.Text;

namespace PrintAgent;

/// <summary>Dựng lệnh ZPL: ảnh ^GFA nén run-length (',' / '!' cuối dòng, ':' lặp dòng).</summary>
public static class LabelZpl
{
    private const string Lf = "\n";
    private const string HexDigits = "0123456789ABCDEF";

    public static string Header(LabelPrintRequest r)
    {
        // Darkness is doubled and written as two digits: 3 gives ~SD06, and 15 gives ~SD30.
        return r.Darkness is int d ? $"~SD{d * 2:00}{Lf}" : "";
    }

    /// <summary>Một hàng ảnh thành chuỗi hex (bit1=đen), bit đệm bên phải xóa về 0.</summary>
    public static string RowHex(MonoImage m, int y)
    {
        int bytesPerRow = m.BytesPerRow;
        int rightPad = m.Width % 8;
        // Uses the same mask as the TSPL builder, but the bytes are not inverted here.
        int rightMask = rightPad == 0 ? 0xFF : (0xFF << (8 - rightPad)) & 0xFF;
        var sb = new StringBuilder(bytesPerRow * 2);
        for (int x = 0; x < bytesPerRow; x++)
        {
            int b = m.Data[y * bytesPerRow + x];
            if (x == bytesPerRow - 1)
                b &= rightMask;
            sb.Append(HexDigits[b >> 4]).Append(HexDigits[b & 15]);
        }
        return sb.ToString();
    }

    /// <summary>Prefix số lặp: mỗi 400→'z', bội của 20 → 'g'.., 1..19 → 'G'..'Y'.</summary>
    public static string RepeatPrefix(int n)
    {
        if (n < 1) throw new ArgumentException("Số lặp không hợp lệ");
        var sb = new StringBuilder();
        // For example, 850 gives two 'z' and leaves 50, then 'h' for 40 and 'P' for 10, so the
        // result is zzhP.
        for (; n >= 400; n -= 400)
            sb.Append('z');
        if (n >= 20)
        {
            sb.Append((char)('g' + (n / 20 - 1)));
            n %= 20;
        }
        if (n > 0)
            sb.Append((char)('G' + n - 1));
        return sb.ToString();
    }

    public static string CompressRow(string hex, string? prev)
    {
        if (prev != null && hex == prev) return ":"; // dòng y hệt dòng trên
        int n = hex.Length;
        int lt = n;
        while (lt > 0 && hex[lt - 1] == '0') lt--;
        int cut = n; string tail = "";
        // A trailing zero run of two or more, or an all-zero row, becomes ','; otherwise a
        // trailing F run of two or more becomes '!'. For example, A000 gives A, and FFFF gives !.
        if (n - lt >= 2 || lt == 0) { cut = lt; tail = ","; }
        else { int lf = n; while (lf > 0 && hex[lf - 1] == 'F') lf--; if (n - lf >= 2) { cut = lf; tail = "!"; } }
        var res = new StringBuilder();
        for (int i = 0; i < cut;)
        {
            char c = hex[i]; int j = i + 1;
            while (j < cut && hex[j] == c) j++;
            int run = j - i;
            // Runs of three or more get a count prefix, so AAAAB becomes JAB.
            if (run >= 3) res.Append(RepeatPrefix(run)).Append(c);
            else res.Append(c, run);
            i = j;
        }
        return res.Append(tail).ToString();
    }

    public static string GraphicData(MonoImage m, bool compress = true)
    {
        var sb = new StringBuilder();
        string? prev = null;
        for (int y = 0; y < m.Height; y++)
        {
            string hex = RowHex(m, y);
            sb.Append(compress ? CompressRow(hex, prev) : hex);
            // prev keeps the raw hex, so the ':' test compares uncompressed rows.
            prev = hex;
        }
        return sb.ToString();
    }

    public static byte[] Page(MonoImage m, LabelPrintRequest r, int copies)
    {
        int dx = LabelTspl.Dots(r.OffsetXmm ?? 0, r.Dpi);
        int dy = LabelTspl.Dots(r.OffsetYmm ?? 0, r.Dpi);
        MonoImage cropped = Pbm.Crop(m, -dx, -dy); // cùng cách dịch như TSPL
        // Both byte counts give the uncompressed size, even though the data sent is compressed.
        int totalBytes = cropped.BytesPerRow * cropped.Height;
        var cmds = new List<string> { "^XA" };
        string media = (r.MediaType ?? "").ToLowerInvariant();
        if (media.Length > 0)
            cmds.Add("^MN" + (media == "blackmark" ? "M" : media == "continuous" ? "N" : "Y"));
        // Print width and label length come from the image size in dots, not from the millimetre
        // fields.
        cmds.Add($"^PW{cropped.Width}");
        cmds.Add($"^LL{cropped.Height}");
        cmds.Add("^LH0,0");
        if (r.Speed is double s)
            cmds.Add($"^PR{(int)Math.Floor(s + 0.5)}");
        cmds.Add($"^FO{Math.Max(0, dx)},{Math.Max(0, dy)}^GFA,{totalBytes},{totalBytes},{cropped.BytesPerRow},{GraphicData(cropped)}^FS");
        cmds.Add($"^PQ{copies}");
        cmds.Add("^XZ");
        return Encoding.ASCII.GetBytes(string.Join(Lf, cmds) + Lf);
    }
}
