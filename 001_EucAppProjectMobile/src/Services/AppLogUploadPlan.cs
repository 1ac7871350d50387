namespace EucAppProject.Mobile.Services;

/// <summary>Что отправить дальше. File — имя файла ("2026-07-31.ndjson"); границы — смещения байт,
/// обе по границам строк; Text — сами строки журнала, gzip добавляется ниже по стеку
/// (≤1 МБ — лимит Cloudflare).</summary>
public sealed record UploadBatch(string File, long From, long To, string Text, bool FileDone, bool Orphan = false);

public static class AppLogUploadPlan
{
    public const int MaxBatchBytes = 1_048_576;

    /// <summary>Следующую пачку; null — отправлять нечего или последняя строка ещё пишется.
    /// limit (журнал прежнего аккаунта): байты до границы уходят пачками с меткой Orphan,
    /// одна пачка не захватывает байты по обе стороны границы.</summary>
    public static UploadBatch? Next(IReadOnlyList<string> files, UploadCursor? cursor, Func<string, long> length,
        Func<string, long, int, byte[]> read, string todayFile, UploadCursor? limit = null)
    {
        if (files.Count == 0) return null;
        int start = 0; long from = 0;
        if (cursor is not null)
        {
            // A cursor that was saved with a file name is matched by bare file name, so the full
            // paths in files may change between runs.
            start = files.ToList().FindIndex(f => Path.GetFileName(f) == cursor.File);
            if (start < 0)
            {
                // файл курсора удалён — берём следующий по имени
                start = files.ToList().FindIndex(f => string.CompareOrdinal(Path.GetFileName(f), cursor.File) > 0);
                if (start < 0) return null;
            }
            else from = cursor.Offset;
        }
        // Every file after the first one starts at offset 0, because the cursor offset belongs
        // only to the cursor's file.
        for (int i = start; i < files.Count; i++, from = 0)
        {
            string f = files[i];
            long size = length(f);
            // Once today's file has been read to the end, no later file can exist yet, so the pass
            // stops here and does not skip ahead.
            if (from >= size) { if (Path.GetFileName(f) == todayFile) return null; continue; }
            string name = Path.GetFileName(f);
            int vs = limit is null ? 1 : string.CompareOrdinal(name, limit.File);
            // The batch is orphan if its file sorts before the limit file, or if it is the limit
            // file and the batch starts before the limit offset.
            bool orphan = vs < 0 || (vs == 0 && from < limit!.Offset);
            // In the limit file an orphan batch stops at the limit offset, so no batch spans both
            // owners. Example: with size 5000 and limit 3000, an orphan batch reads at most up to
            // 3000.
            long end = orphan && vs == 0 ? Math.Min(size, limit!.Offset) : size; // лимит внутри этого файла
            // The cast to int is safe because the count is capped at MaxBatchBytes. A batch is at
            // most 1 MB before it is cut back to the last newline.
            byte[] buf = read(f, from, (int)Math.Min(MaxBatchBytes, end - from));
            int cut = Array.LastIndexOf(buf, (byte)'\n');
            // граница лимита внутри строки — дочитываем строку целиком за границей
            if (cut < 0 && end < size && buf.Length == end - from)
            {
                buf = read(f, from, (int)Math.Min(MaxBatchBytes, size - from));
                cut = Array.IndexOf(buf, (byte)'\n');
            }
            // It also returns null when a single line is longer than MaxBatchBytes, so that file
            // does not advance.
            if (cut < 0) return null; // строка ещё пишется — ждём следующий круг
            string text = System.Text.Encoding.UTF8.GetString(buf, 0, cut + 1);
            long to = from + cut + 1;
            // FileDone is never set for today's file, because that file may still grow.
            return new UploadBatch(name, from, to, text, to >= size && name != todayFile, orphan);
        }
        return null;
    }

    public static string Save(UploadCursor c) => System.Text.Json.JsonSerializer.Serialize(c);
    public static UploadCursor? Load(string? json)
    {
        // Unreadable or corrupt JSON counts as no cursor, which means sending restarts from the
        // first file.
        try { return string.IsNullOrWhiteSpace(json) ? null : System.Text.Json.JsonSerializer.Deserialize<UploadCursor>(json); }
        catch { return null; }
    }
}
