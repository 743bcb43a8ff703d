/*
 * Reads and writes binary PBM (P4) images as MonoImage, and shifts image content up or left
 * without resizing. Parse tokenizes the ASCII header, skipping whitespace and '#' comments, checks
 * the size, then copies exactly the packed pixel bytes. Encode writes a minimal header back, and
 * the TSPL and ZPL page builders use Crop for negative offsets.
 */
using System.Globalization;
using System.Text;

namespace PrintAgent;

/// <summary>Đọc/ghi ảnh PBM P4.</summary>
public static class Pbm
{
    public static bool IsPbm(byte[] b) => b.Length > 2 && b[0] == 'P' && b[1] == '4';
    public static bool IsPng(byte[] b) => b.Length > 8 && b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71;

    public static MonoImage Parse(byte[] bytes)
    {
        int pos = 0;
        string Token()
        {
            while (true)
            {
                while (pos < bytes.Length && char.IsWhiteSpace((char)bytes[pos]))
                    pos++;
                if (pos >= bytes.Length || bytes[pos] != '#')
                    break;
                while (pos < bytes.Length && bytes[pos] != '\n') // bỏ qua comment
                    pos++;
            }
            int start = pos;
            // Tokens stop at 12 characters, so an over-long number is cut short and then fails
            // int.TryParse.
            while (pos < bytes.Length && !char.IsWhiteSpace((char)bytes[pos]) && pos - start < 12)
                pos++;
            return Encoding.ASCII.GetString(bytes, start, pos - start);
        }

        if (Token() != "P4")
            throw new FormatException("Trang không phải PBM P4");
        // NumberStyles.None rejects signs and spaces; the bounds cap pixel data at 2500 bytes per
        // row times 40000 rows.
        if (!int.TryParse(Token(), NumberStyles.None, CultureInfo.InvariantCulture, out int w) || !int.TryParse(Token(), NumberStyles.None, CultureInfo.InvariantCulture, out int h) || w < 1 || h < 1 || w > 20000 || h > 40000)
            throw new FormatException("Kích thước PBM không hợp lệ");
        pos++; // đúng 1 byte whitespace sau chiều cao
        // For example, w=10 and h=3 need 2 bytes per row, 6 bytes in all; any bytes past that are
        // ignored.
        int need = (w + 7) / 8 * h;
        if (bytes.Length - pos < need)
            throw new FormatException("PBM thiếu dữ liệu");
        return new MonoImage(w, h, bytes.AsSpan(pos, need).ToArray());
    }

    public static byte[] Encode(MonoImage m)
    {
        byte[] header = Encoding.ASCII.GetBytes($"P4\n{m.Width} {m.Height}\n");
        byte[] o = new byte[header.Length + m.Data.Length];
        header.CopyTo(o, 0);
        m.Data.CopyTo(o, header.Length);
        return o;
    }

    /// <summary>Cắt dx cột bên trái và dy hàng bên trên (giá trị âm bỏ qua), giữ nguyên kích thước ảnh.</summary>
    public static MonoImage Crop(MonoImage m, int dx, int dy)
    {
        // Returns the very same instance when there is nothing to shift.
        if (dx <= 0 && dy <= 0)
            return m;
        dx = Math.Max(0, dx);
        dy = Math.Max(0, dy);
        byte[] data = new byte[m.Data.Length];
        int bytesPerRow = m.BytesPerRow;
        // With dx=3, output column x takes source column x+3, so content moves left and the last 3
        // columns stay white.
        for (int y = 0; y + dy < m.Height; y++)
        for (int x = 0; x + dx < m.Width; x++)
            if (m.Black(x + dx, y + dy))
                data[y * bytesPerRow + (x >> 3)] |= (byte)(0x80 >> (x & 7));
        return m with { Data = data };
    }
}
