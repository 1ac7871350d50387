namespace EucAppProject.Mobile.Services;

/// <summary>Запись на колесо кусками с паузой между ними.</summary>
public static class BleWriteChunks
{
    /// <summary>Пауза между кусками, мс</summary>
    public const int GapMs = 20;
    public const int WriteAckWaitMs = 200;

    /// <summary>Бьёт данные на куски не длиннее <c>chunkBytes</c> байт; данные не длиннее куска или неположительный размер куска дают один кусок.</summary>
    public static IReadOnlyList<byte[]> Split(byte[] data, int chunkBytes)
    {
        if (data == null || data.Length == 0)
            return Array.Empty<byte[]>();
        // A non-positive size, or data that already fits, returns the caller's own array as the
        // single chunk, not a copy.
        if (chunkBytes <= 0 || data.Length <= chunkBytes)
            return new[] { data };

        // Ceiling division: 45 bytes in chunks of 20 gives 3 chunks of 20, 20 and 5 bytes.
        var chunks = new List<byte[]>((data.Length + chunkBytes - 1) / chunkBytes);
        for (int off = 0; off < data.Length; off += chunkBytes)
        {
            int n = Math.Min(chunkBytes, data.Length - off);
            var c = new byte[n];
            Array.Copy(data, off, c, 0, n);
            chunks.Add(c);
        }
        return chunks;
    }

    /// <summary>Число кусков по-русски: 1, 21, 31 — «кусок», 2–4, 22–24 — «куска», остальные, включая 11–14, — «кусков».</summary>
    public static string PiecesText(int n)
    {
        // Checking m100 puts 11–14 under «кусков», even though they end in 1–4. Example: 112 gives
        // «кусков», 122 gives «куска». Negative n has negative remainders, so it always gets
        // «кусков».
        int m10 = n % 10, m100 = n % 100;
        string noun =
            m10 == 1 && m100 != 11 ? "кусок" :
            m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14) ? "куска" : "кусков";
        return n + " " + noun;
    }
}
