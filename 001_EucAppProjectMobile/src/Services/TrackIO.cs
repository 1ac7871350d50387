using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using System.IO;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// v2.1.4 — единый фасад сохранения track'а в GPX или KML.
/// Два пути вывода:
///
/// 1. <b>SAF (Storage Access Framework) через <see cref="IFileSaver"/></b>:
///    файл сразу пишется в выбранную пользователем папку.
/// 2. <b>Android Share sheet</b> через <see cref="Share"/>: пишем во внутренний
///    cache-каталог, отдаём OS-у на расшаривание. Запасной вариант.
///
/// Генераторы GPX/KML — чистые (<see cref="GpxWriter.Build"/> /
/// <see cref="KmlWriter.Build"/>).
/// </summary>
public static class TrackIO
{
    public enum Format { Gpx, Kml }

    /// <summary>Чистая генерация текста GPX/KML, без работы с файловой системой.</summary>
    public static string Build(Format format, string trackName, IReadOnlyList<LocalPoint> points)
        => format == Format.Kml
            ? KmlWriter.Build(trackName, points)
            : GpxWriter.Build(trackName, points);

    public static string Extension(Format format)   => format == Format.Kml ? "kml" : "gpx";
    public static string Label(Format format)       => format == Format.Kml ? "KML" : "GPX";
    public static string MimeType(Format format)    => format == Format.Kml
        ? "application/vnd.google-earth.kml+xml"
        : "application/gpx+xml";

    /// <summary>Имя файла на основе формата, имени трека и timestamp'а старта.</summary>
    public static string SafeFileName(Format format, string trackName, DateTime startedUtc)
    {
        // Blank or whitespace names fall back to "track" so the file name never starts with "_".
        string safeName = string.IsNullOrWhiteSpace(trackName) ? "track" : trackName;
        // Replaces every character the current platform rejects in file names, then spaces too, so
        // "Morning ride" becomes "Morning_ride".
        foreach (var c in Path.GetInvalidFileNameChars())
            safeName = safeName.Replace(c, '_');
        safeName = safeName.Replace(' ', '_');
        // The stamp uses local time, so the same start gives different names on devices in
        // different zones; e.g. 2024-01-05 22:30 UTC at UTC+3 gives "20240106_0130".
        string stamp = startedUtc.ToLocalTime().ToString("yyyyMMdd_HHmm");
        return $"{safeName}_{stamp}.{Extension(format)}";
    }

    /// <summary>
    /// Запасной путь: записать GPX/KML во внутренний cache-каталог и
    /// отдать OS-у на расшаривание.
    /// Возвращает (Ok, hint) — hint содержит причину ошибки, если Ok=false.
    /// </summary>
    public static async Task<(bool Ok, string Hint)> ExportAndShareAsync(
        Format format,
        string trackName,
        IReadOnlyList<LocalPoint> points,
        DateTime startedUtc)
    {
        // An empty track is rejected before any file is written, so no empty GPX/KML lands in the
        // cache.
        if (points.Count == 0) return (false, L.T("trkio.no_points"));
        try
        {
            string text     = Build(format, trackName, points);
            string fileName = SafeFileName(format, trackName, startedUtc);
            string fullPath = Path.Combine(FileSystem.CacheDirectory, fileName);
            // The file has to exist on disk before the share request, since ShareFile only carries
            // the path.
            await File.WriteAllTextAsync(fullPath, text);

            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = L.F("trkio.share_title", Label(format)),
                File  = new ShareFile(fullPath),
            });
            return (true, "");
        }
        catch (Exception)
        {
            return (false, L.T("trkio.export_fail"));
        }
    }

    /// <summary>
    /// Главный сценарий: пишем файл через <paramref name="saver"/>
    /// в выбранное пользователем место.
    ///
    /// Если <paramref name="saver"/> сообщает <c>IsSupported = false</c>,
    /// caller должен сам откатиться к <see cref="ExportAndShareAsync"/>.
    /// </summary>
    public static async Task<(bool Ok, string Hint)> SaveToFileAsync(
        IFileSaver saver,
        Format format,
        string trackName,
        IReadOnlyList<LocalPoint> points,
        DateTime startedUtc)
    {
        if (points.Count == 0) return (false, L.T("trkio.no_points"));
        // Checked before building any text, so an unsupported saver returns a hint without doing
        // work; falling back to the share path is left to the caller.
        if (!saver.IsSupported) return (false, L.T("trkio.save_unsupported"));
        try
        {
            string text     = Build(format, trackName, points);
            string fileName = SafeFileName(format, trackName, startedUtc);
            // The saver's own (Ok, Hint) result is passed through unchanged.
            return await saver.SaveTextAsync(fileName, MimeType(format), text);
        }
        catch (Exception)
        {
            return (false, L.T("trkio.save_fail"));
        }
    }
}
