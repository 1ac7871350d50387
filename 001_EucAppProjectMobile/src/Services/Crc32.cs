/*
 * Computes the reflected CRC-32 checksum: a 256-entry table is built once when the class is first
 * used, and Compute folds each byte through it from an all-ones start, then inverts the result.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>CRC32 (отражённый полином 0xEDB88320).</summary>
public static class Crc32
{
    private static readonly uint[] Table = Build();

    private static uint[] Build()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++)
                c = (c & 1u) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }

    public static uint Compute(byte[] data, int offset, int count)
    {
        uint crc = 0xFFFFFFFFu;
        for (int i = offset; i < offset + count; i++)
            crc = Table[(byte)crc ^ data[i]] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;                               // final XOR
    }

    public static uint Compute(byte[] data) => Compute(data, 0, data.Length);
}
