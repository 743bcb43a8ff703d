/*
 * Draws a measuring-ruler test label as a 1-bit image, for checking label size, offset and paper
 * alignment. Render converts millimetres to dots through LabelTspl.Dots and paints onto a private
 * packed-bit Canvas. It draws a frame, millimetre ticks along the top and left edges with numbers
 * every 10 mm, a centre cross, and a title. Text uses a small 5×7 glyph table scaled by the frame
 * thickness.
 */
namespace PrintAgent;

/// <summary>Render tem THƯỚC đo: thuần, test độ rộng/cao/offset/canh giấy.</summary>
public static class LabelRuler
{
    // Chỉ chữ cần cho nhãn: chữ số + x . m D P I.
    private static readonly Dictionary<char, int[]> Glyphs = new()
    {
        ['0'] = [14, 17, 19, 21, 25, 17, 14], ['1'] = [4, 12, 4, 4, 4, 4, 14],
        ['2'] = [14, 17, 1, 2, 4, 8, 31], ['3'] = [30, 1, 1, 14, 1, 1, 30],
        ['4'] = [2, 6, 10, 18, 31, 2, 2], ['5'] = [31, 16, 30, 1, 1, 17, 14],
        ['6'] = [6, 8, 16, 30, 17, 17, 14], ['7'] = [31, 1, 2, 4, 8, 8, 8],
        ['8'] = [14, 17, 17, 14, 17, 17, 14], ['9'] = [14, 17, 17, 15, 1, 2, 12],
        ['x'] = [0, 0, 17, 10, 4, 10, 17], ['m'] = [0, 0, 26, 21, 21, 21, 21],
        ['D'] = [30, 17, 17, 17, 17, 17, 30], ['P'] = [30, 17, 17, 30, 16, 16, 16],
        ['I'] = [14, 4, 4, 4, 4, 4, 14], ['.'] = [0, 0, 0, 0, 0, 12, 12],
        [' '] = [0, 0, 0, 0, 0, 0, 0],
    };

    private sealed class Canvas
    {
        /// <summary>
        /// Rows are packed most-significant bit first, and Bpr rounds the width up to whole bytes,
        /// so width 13 gives 2 bytes per row.
        /// </summary>
        public readonly int W, H, Bpr;
        public readonly byte[] Data;
        public Canvas(int w, int h) { W = w; H = h; Bpr = (w + 7) / 8; Data = new byte[Bpr * h]; }

        public void Fill(int x, int y, int w, int h)
        {
            // Clips the rectangle to the canvas, so negative or overhanging coordinates are
            // trimmed and never index outside Data.
            int x0 = Math.Max(0, x), y0 = Math.Max(0, y);
            int x1 = Math.Min(W, x + w), y1 = Math.Min(H, y + h);
            for (int yy = y0; yy < y1; yy++)
                for (int xx = x0; xx < x1; xx++)
                    Data[yy * Bpr + (xx >> 3)] |= (byte)(0x80 >> (xx & 7));
        }

        public void Text(string s, int x, int y, int scale)
        {
            foreach (char ch in s)
            {
                if (Glyphs.TryGetValue(ch, out var rows))
                    for (int r = 0; r < 7; r++)
                        for (int c = 0; c < 5; c++)
                            if (((rows[r] >> (4 - c)) & 1) == 1) Fill(x + c * scale, y + r * scale, scale, scale);
                // The cursor moves 6 cells per character even for characters not in the glyph
                // table, which leaves a blank gap for them.
                x += 6 * scale;
            }
        }
    }

    public static string Title(double widthMm, double heightMm, int dpi)
        => $"{LabelTspl.Num(widthMm)}x{LabelTspl.Num(heightMm)}mm {dpi}DPI";

    public static MonoImage Render(double widthMm, double heightMm, int dpi)
    {
        int D(double mm) => LabelTspl.Dots(mm, dpi);
        int W = D(widthMm), H = D(heightMm);
        // Tick length by millimetre index: i=10 gives a 3 mm tick, i=15 gives 2 mm, and i=7 gives
        // 1 mm.
        int len(int k) => k % 10 == 0 ? D(3) : k % 5 == 0 ? D(2) : D(1);
        var c = new Canvas(W, H);
        int t = Math.Max(1, D(0.25)); // khung 0,25 mm
        c.Fill(0, 0, W, t); c.Fill(0, H - t, W, t); c.Fill(0, 0, t, H); c.Fill(W - t, 0, t, H);
        // Ticks stop before they would reach the right frame line; the vertical loop below stops
        // the same way at the bottom frame.
        for (int i = 1; D(i) < W - t; i++)
        {
            c.Fill(D(i), 0, t, len(i));
            if (i % 10 == 0) c.Text(i.ToString(System.Globalization.CultureInfo.InvariantCulture), D(i) + 2 * t, D(1) + t, t);
        }
        for (int i = 1; D(i) < H - t; i++)
        {
            c.Fill(0, D(i), len(i), t);
            if (i % 10 == 0) c.Text(i.ToString(System.Globalization.CultureInfo.InvariantCulture), D(1) + t, D(i) + 2 * t, t);
        }
        int cx = W / 2, cy = H / 2, m = D(3);
        // Each arm of the cross reaches D(3) from the centre, so the full length is 2m+1 dots with
        // the centre pixel shared.
        c.Fill(cx - m, cy - t / 2, 2 * m + 1, t);
        c.Fill(cx - t / 2, cy - m, t, 2 * m + 1);
        c.Text(Title(widthMm, heightMm, dpi), D(5), D(5), t); // tiêu đề ở (5,5) mm
        return new MonoImage(W, H, c.Data);
    }
}
