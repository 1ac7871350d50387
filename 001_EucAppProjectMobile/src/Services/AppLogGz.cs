/*
 * Compresses a string's UTF-8 bytes with gzip in memory and returns the packed bytes.
 */
using System.IO.Compression;
using System.Text;

namespace EucAppProject.Mobile.Services;

/// <summary>gzip пачки журнала перед отправкой.</summary>
public static class AppLogGz
{
    public static byte[] Pack(string ndjson)
    {
        using var ms = new MemoryStream();
        // Disposing gz before ToArray writes the trailer; leaveOpen keeps ms readable afterwards.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        {
            byte[] b = Encoding.UTF8.GetBytes(ndjson);
            gz.Write(b, 0, b.Length);
        }
        return ms.ToArray();
    }
}
