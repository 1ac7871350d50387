/*
 * Keeps downloaded language dictionaries in step with the list the site publishes. RunAsync lets
 * only one check run at a time and first asks whether a check is due. It then fetches the list and
 * stores it with the check time in preferences. Next it lets L map the pending phone-language wish
 * to a site code and downloads the entries LangSyncRule picks against local versions. Finally it
 * lets L adopt the wish for the next launch. DownloadAsync checks and saves one file, and GetAsync
 * does the size-capped fetch for both and turns failures into null.
 */
using System.Net.Http.Headers;
using System.Text;
using EucAppProject.Shared;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

// Checks the site's list of language dictionaries and downloads what is missing or newer.
public static class LangSync
{
    /// <summary>
    /// A count of one with WaitAsync(0) means a caller that finds it taken does not wait at all.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    // The list last fetched from the site, or an empty one.
    public static List<LangIndexEntry> CachedIndex()
    {
        try
        {
            var json = Preferences.Get(LangSyncRule.PrefIndex, "");
            if (json.Length == 0) return new List<LangIndexEntry>();
            // Re-parses the raw text RunAsync stored after a successful parse; only the entry list
            // is used.
            return LangSyncRule.ParseIndex(Encoding.UTF8.GetBytes(json)).Item1;
        }
        catch { return new List<LangIndexEntry>(); }
    }

    public static async Task RunAsync(string why, bool force = false)
    {
        // Only one check at a time: a second caller returns at once.
        if (!await Gate.WaitAsync(0)) return;
        try
        {
            DateTime? last = null;
            try
            {
                // Stored as UTC ticks. Zero means no check was recorded, so last stays null for
                // Due.
                var ticks = Preferences.Get(LangSyncRule.PrefLastCheck, 0L);
                if (ticks > 0) last = new DateTime(ticks, DateTimeKind.Utc);
            }
            catch { }

            if (!force && !LangSyncRule.Due(last, DateTime.UtcNow)) return;
            if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            {
                AppLog.Info("LANG", "список языков (" + why + "): нет сети");
                return;
            }

            var bytes = await GetAsync(LangSyncRule.IndexUrl, LangSyncRule.IndexMaxBytes);
            // The time is written even when the fetch returned null, so a failed attempt still
            // counts as a check for Due.
            try { Preferences.Set(LangSyncRule.PrefLastCheck, DateTime.UtcNow.Ticks); } catch { }
            if (bytes == null) return;
            var (entries, error) = LangSyncRule.ParseIndex(bytes);
            if (error != null) { AppLog.Warn("LANG", "список языков отвергнут: " + error); return; }

            // Stored only after the list parsed without error, so a rejected list never replaces
            // the cached one.
            try { Preferences.Set(LangSyncRule.PrefIndex, Encoding.UTF8.GetString(bytes)); }
            catch { }

            // Done before the wish is read below, so the download list sees the site's code for
            // it.
            L.MatchWish(entries.Select(x => x.Code));

            string? wish = null;
            try { wish = Preferences.Get("ui_lang_wish", ""); } catch { }
            var wanted = LangSyncRule.ToDownload(entries, new[] { L.Lang, L.Choice, wish }, L.LocalVersions());
            AppLog.Info("LANG", "список языков (" + why + "): " + entries.Count + " на сайте, скачать " + wanted.Count);
            // Downloads run one after another. A failure is logged inside DownloadAsync and the
            // loop goes on.
            foreach (var e in wanted) await DownloadAsync(e);

            // Runs after the downloads so a just-saved wished dictionary already shows up in
            // L.Available.
            L.TryWish();
        }
        catch (Exception ex) { AppLog.Warn("LANG", "список языков (" + why + "): " + ex.GetType().Name); }
        finally { Gate.Release(); }
    }

    public static async Task<bool> DownloadAsync(LangIndexEntry e)
    {
        try
        {
            // The size the list gives is the ceiling.
            var bytes = await GetAsync(LangSyncRule.FileUrl(e.Code), e.Bytes);
            var (book, error) = LangSyncRule.Accept(e, bytes);
            if (book == null) { AppLog.Warn("LANG", "словарь " + e.Code + " v" + e.Version + " отвергнут: " + error); return false; }
            // The file is only written here. The running dictionary is not replaced by this call.
            if (!L.Save(e.Code, bytes)) return false;
            AppLog.Info("LANG", "словарь " + e.Code + " v" + e.Version + " скачан (" + book.Count + " ключей) — действует со следующего «Применить» или запуска");
            return true;
        }
        catch (Exception ex) { AppLog.Warn("LANG", "словарь " + e.Code + ": " + ex.GetType().Name); return false; }
    }

    // Null on any failure: no internet, not found, too large. The caller does not mind which.
    private static async Task<byte[]?> GetAsync(string url, int max)
    {
        try
        {
            using var http = new HttpClient { Timeout = Timeout };
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // ResponseHeadersRead lets the length header be checked before any of the body is
            // read.
            using var resp = await http.GetAsync(UpdateRule.NoCacheUrl(url, DateTime.UtcNow), HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode) { AppLog.Info("LANG", "сайт ответил " + (int)resp.StatusCode + " на " + Path.GetFileName(new Uri(url).AbsolutePath)); return null; }
            var len = resp.Content.Headers.ContentLength;
            // A response without Content-Length passes this test. The running total below then
            // enforces the cap.
            if (len.HasValue && len.Value > max) { AppLog.Warn("LANG", "файл больше предела: " + len.Value); return null; }

            await using var s = await resp.Content.ReadAsStreamAsync();
            using var ms = new MemoryStream();
            var buf = new byte[16 * 1024];
            int n;
            while ((n = await s.ReadAsync(buf)) > 0)
            {
                // Checked before writing, so the buffer never exceeds max. For example, with max
                // 100000, 98304 bytes held and a 16384-byte chunk, 114688 exceeds max and the
                // whole file is dropped.
                if (ms.Length + n > max) { AppLog.Warn("LANG", "файл больше предела"); return null; }
                ms.Write(buf, 0, n);
            }
            return ms.ToArray();
        }
        catch (Exception ex)
        {
            AppLog.Info("LANG", "сайт недоступен: " + ex.GetType().Name);
            return null;
        }
    }
}
