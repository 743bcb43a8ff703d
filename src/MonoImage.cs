/*
 * Holds a 1-bit image as packed rows padded to whole bytes; Black reads one pixel, most
 * significant bit first.
 */
namespace PrintAgent;

/// <summary>Ảnh đen-trắng: bit gói như PBM P4 (bit1=đen), stride = ceil(w/8).</summary>
public sealed record MonoImage(int Width, int Height, byte[] Data)
{
    public int BytesPerRow => (Width + 7) / 8;
    public bool Black(int x, int y) => (Data[y * BytesPerRow + (x >> 3)] >> (7 - (x & 7)) & 1) == 1;
}
