using System.IO;
using System.IO.Compression;


namespace EucAppProject.Shared;


/// <summary>
/// Лимит на распаковку поездочного лога: gzip читается с потолком по распакованному
/// размеру, чтобы сжатая бомба не раздула память.
/// </summary>
public static class GzipBudget
{
    public const int RideLogMaxInflatedBytes = 8 * 1024 * 1024;

    public enum Outcome
    {
        Ok,
        NotGzip,
        TooBig,
        Corrupt
    }

    /// <summary>
    /// A payload counts as gzip only if it starts with the gzip magic bytes, so null or data
    /// shorter than two bytes is NotGzip.
    /// </summary>
    public static bool LooksLikeGzip(byte[] data) =>
        data != null && data.Length >= 2 && data[0] == 0x1F && data[1] == 0x8B;

    /// <summary>
    /// Распаковывает в пределах <paramref name="maxBytes"/>. TooBig отличается
    /// от Corrupt: превышение лимита и битый архив различимы.
    /// </summary>
    public static Outcome TryInflate(byte[] gz, int maxBytes, out byte[] result)
    {
        result = null;
        if (!LooksLikeGzip(gz)) return Outcome.NotGzip;
        try
        {
            using var src = new MemoryStream(gz);
            using var gzip = new GZipStream(src, CompressionMode.Decompress);
            using var ms = new MemoryStream();
            var buf = new byte[16 * 1024];
            long total = 0;
            int n;
            // The running total is checked before each write, so at most one chunk past the limit
            // is ever read and none of it is kept. With 8 MiB, a stream inflating to 8 MiB plus
            // one byte returns TooBig.
            while ((n = gzip.Read(buf, 0, buf.Length)) > 0)
            {
                total += n;
                if (total > maxBytes) return Outcome.TooBig;
                ms.Write(buf, 0, n);
            }
            result = ms.ToArray();
            return Outcome.Ok;
        }
        catch { return Outcome.Corrupt; }
    }
}
