/*
 * Reads fixed-width integers at an offset from byte buffers in big-endian, little-endian and two
 * word-swapped layouts, returning 0 instead of throwing when the field would run past the end. It
 * also formats bytes as hex and encodes strings as ASCII.
 */
namespace EucAppProject.Mobile.Services;

public static class Wire
{
    public static int U8(byte[] b, int i)
        => i >= 0 && i < b.Length ? b[i] : 0;

    public static int U16BE(byte[] b, int i)
        => i + 1 < b.Length ? (b[i] << 8) | b[i + 1] : 0;

    /// <summary>
    /// The cast through short sign-extends, so bytes FF FE read as -2.
    /// </summary>
    public static int I16BE(byte[] b, int i)
        => unchecked((short)U16BE(b, i));

    public static int U16LE(byte[] b, int i)
        => i + 1 < b.Length ? b[i] | (b[i + 1] << 8) : 0;

    public static int I16LE(byte[] b, int i)
        => unchecked((short)U16LE(b, i));

    public static uint U32BE(byte[] b, int i)
        => i + 3 < b.Length
            ? ((uint)b[i] << 24) | ((uint)b[i + 1] << 16) | ((uint)b[i + 2] << 8) | b[i + 3] : 0u;

    public static uint U32LE(byte[] b, int i)
        => i + 3 < b.Length
            ? b[i] | ((uint)b[i + 1] << 8) | ((uint)b[i + 2] << 16) | ((uint)b[i + 3] << 24) : 0u;

    /// <summary>
    /// Bytes 01 02 03 04 give 0x03040102: the second 16-bit word comes first.
    /// </summary>
    public static uint U32WordSwapped(byte[] b, int i)
        => i + 3 < b.Length
            ? ((uint)b[i + 2] << 24) | ((uint)b[i + 3] << 16) | ((uint)b[i] << 8) | b[i + 1] : 0u;

    /// <summary>
    /// Bytes 01 02 03 04 give 0x02010403: each 16-bit word is little-endian and the two words are
    /// swapped.
    /// </summary>
    public static uint U32WordSwappedLE(byte[] b, int i)
        => i + 3 < b.Length
            ? ((uint)b[i + 1] << 24) | ((uint)b[i] << 16) | ((uint)b[i + 3] << 8) | b[i + 2] : 0u;

    /// <summary>
    /// Writes upper-case pairs separated by single spaces, such as "0A FF"; null gives an empty
    /// string.
    /// </summary>
    public static string Hex(byte[] d)
    {
        if (d == null) return "";
        var sb = new System.Text.StringBuilder(d.Length * 3);
        for (int i = 0; i < d.Length; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(d[i].ToString("X2"));
        }
        return sb.ToString();
    }

    public static byte[] Ascii(string s) => System.Text.Encoding.ASCII.GetBytes(s);
}
