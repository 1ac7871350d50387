/*
 * Keeps a garage of wheels in a JSON file. Wheels are keyed by address, compared trimmed and
 * case-insensitively. The file is read lazily on first use and rewritten whole through a temporary
 * file after every change. Each GarageBook mutator takes _gate, calls EnsureLoaded, edits _data,
 * calls SaveLocked and raises Changed only after the lock is released. Reads return copies, so
 * screens can use them without the lock. GarageMatch assigns ride summaries to a wheel and sums
 * them into GarageStats. GarageText turns wheels, records and amounts into display strings through
 * the L lookups.
 */
using System.Globalization;
using System.Text.Json;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// All mutable state sits in _data plus the flags below, and every method except the constructor
/// and the static helpers touches it only while holding _gate.
/// </summary>
public sealed class GarageBook
{
    public const int SchemaVersion = 1;
    /// <summary>Допустимая масса райдера, кг.</summary>
    public const double MinWeightKg = 30;
    public const double MaxWeightKg = 250;
    /// <summary>Потолок длины пометки к записи.</summary>
    public const int MaxNoteChars = 200;
    /// <summary>
    /// Path of the JSON file; the temporary copy is this path plus ".tmp", and unreadable files are
    /// copied aside to this path plus ".bad-" and a UTC stamp.
    /// </summary>
    readonly string _file;
    /// <summary>
    /// Set before the read is attempted, so a failed read is not retried on every call; only Reload
    /// clears it.
    /// </summary>
    bool _loaded;
    /// <summary>Окно, в котором «шину проверял?» считается уже сказанным; дальше — тот же местный день.</summary>
    public const double TireSayGapHours = 12;
    /// <summary>
    /// True once the file was seen at load time or a save succeeded; ImportKnownIfNew refuses to
    /// run when it is set.
    /// </summary>
    bool _fileExisted;
    /// <summary>
    /// Keeps the import to one run per instance even when its save fails and _fileExisted stays
    /// false.
    /// </summary>
    bool _imported;
    /// <summary>
    /// Set when an unreadable file could not be copied aside; SaveLocked then refuses to write so
    /// that file is not overwritten.
    /// </summary>
    bool _noSave;
    readonly object _gate = new();
    GarageFile _data = new();

    /// <summary>
    /// Directory creation failures are swallowed here and surface later as LoadProblem or
    /// SaveProblem.
    /// </summary>
    public GarageBook(string file)
    {
        _file = file;
        try
        {
            string? dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }
        catch { }
    }

    public string File  => _file;
    public event Action? Changed;

    /// <summary>Единая запись UTC — сортировки ниже строковые, им нужна неизменная ширина.</summary>
    public static string Iso(DateTime utc)
        => utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Blank or unparsable text gives null; AssumeUniversal with AdjustToUniversal returns strings
    /// written by Iso, and strings without an offset, as UTC.
    /// </summary>
    public static DateTime? ParseUtc(string? s)
        => string.IsNullOrWhiteSpace(s) ? null
           : DateTime.TryParse(s, CultureInfo.InvariantCulture,
                  DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    /// <summary>Почему файл не прочитан — иначе бьющийся и пустой становятся неотличимы.</summary>
    public string? LoadProblem { get; private set; }
    /// <summary>Не записалось — чтобы экран не врал, что сохранено.</summary>
    public string? SaveProblem { get; private set; }

    /// <summary>Копии: экран читает вне замка. Активные — впереди, затем проданные,
    /// внутри группы — сначала недавно добавленные.</summary>
    public IReadOnlyList<GarageWheel> All()
    {
        lock (_gate)
        {
            EnsureLoaded();
            // false sorts before true, so active wheels come first; the ordinal comparison is
            // correct only because Iso output has fixed width, and an empty AddedUtc sorts last in
            // its group.
            return _data.Wheels
                .OrderBy(w => w.IsSold)
                .ThenByDescending(w => w.AddedUtc, StringComparer.Ordinal)
                .Select(w => w.Copy()).ToList();
        }
    }

    /// <summary>
    /// Counts sold wheels too.
    /// </summary>
    public int Count { get { lock (_gate) { EnsureLoaded(); return _data.Wheels.Count; } } }

    public GarageWheel? Find(string address)
    {
        // A blank address returns null without loading the file.
        if (string.IsNullOrWhiteSpace(address)) return null;
        // The copy detaches the result, so edits to it never reach the book.
        lock (_gate) { EnsureLoaded(); return _data.Wheels.FirstOrDefault(w => Same(w.Address, address))?.Copy(); }
    }

    /// <summary>Первое знакомство = шаг «куплено» (§7): запись пишется сразу, без диалога. Имя из BLE
    /// подставляется, только если своего ещё нет. Возвращает, что произошло: "added" | "returned" | "name" | "".</summary>
    public string Ensure(string address, string? bleName, DateTime nowUtc)
    {
        // A blank address returns "" without touching the file.
        if (string.IsNullOrWhiteSpace(address)) return "";
        string result = "";
        lock (_gate)
        {
            EnsureLoaded();
            var w = _data.Wheels.FirstOrDefault(x => Same(x.Address, address));
            if (w == null)
            {
                // A new wheel stores the trimmed address, takes the BLE name as Name and gets an
                // automatic "added" record stamped with the same moment.
                w = new GarageWheel { Address = address.Trim(), Name = (bleName ?? "").Trim(), AddedUtc = Iso(nowUtc) };
                w.Records.Add(new GarageRecord { Kind = "added", Utc = Iso(nowUtc), Auto = true });
                _data.Wheels.Add(w);
                result = "added";
            }
            else if (w.IsSold)
            {
                // Продал — и вернул: записи те же (§7).
                w.SoldUtc = null;
                // Clearing SoldUtc makes IsSold false again, and the earlier records stay with the
                // wheel.
                w.Records.Add(new GarageRecord { Kind = "returned", Utc = Iso(nowUtc), Auto = true });
                result = "returned";
            }
            else if (string.IsNullOrWhiteSpace(w.Name) && !string.IsNullOrWhiteSpace(bleName))
            {
                // Reached only for an active wheel with an empty name, so a returning wheel never
                // picks up a BLE name in the same call.
                w.Name = bleName.Trim();
                result = "name";
            }
            // Nothing is written when the wheel already existed, is active and already has a name.
            if (result.Length > 0) SaveLocked();
        }
        if (result.Length > 0) Changed?.Invoke();
        return result;
    }

    /// <summary>Семейство колеса; пустое не пишем.</summary>
    public bool NoteFamily(string address, string? family)
    {
        // A blank family returns false before the file is loaded.
        string f = (family ?? "").Trim();
        if (f.Length == 0) return false;
        bool changed = false;
        lock (_gate)
        {
            EnsureLoaded();
            var w = string.IsNullOrWhiteSpace(address) ? null : _data.Wheels.FirstOrDefault(x => Same(x.Address, address));
            if (w == null) return false;
            // Ordinal comparison, so a change only in letter case counts as a change and is saved.
            if (!string.Equals(w.Family, f, StringComparison.Ordinal)) { w.Family = f; changed = true; SaveLocked(); }
        }
        if (changed) Changed?.Invoke();
        return changed;
    }

    /// <summary>Модели в Ensure нет — колесо объявляет сам, при подключении. Совпало — ничего, не совпало —
    /// заменено и записано (§7). Пустое не пишем; смена прошивки ложится в записи.</summary>
    public bool NoteIdentity(string address, string? maker, string? model, string? firmware, DateTime nowUtc)
    {
        bool changed = false;
        lock (_gate)
        {
            EnsureLoaded();
            var w = string.IsNullOrWhiteSpace(address) ? null : _data.Wheels.FirstOrDefault(x => Same(x.Address, address));
            if (w == null) return false;
            // Blank values never clear stored ones; maker and model are compared after trimming
            // with ordinal equality.
            if (!string.IsNullOrWhiteSpace(maker) && w.Maker != maker.Trim()) { w.Maker = maker.Trim(); changed = true; }
            if (!string.IsNullOrWhiteSpace(model) && w.Model != model.Trim()) { w.Model = model.Trim(); changed = true; }
            if (!string.IsNullOrWhiteSpace(firmware))
            {
                string fw = firmware.Trim();
                if (!string.Equals(w.Firmware, fw, StringComparison.Ordinal))
                {
                    // The first firmware ever learned is stored silently; only a later change adds
                    // a "fw" record with text "old → new".
                    if (!string.IsNullOrWhiteSpace(w.Firmware))
                        w.Records.Add(new GarageRecord { Kind = "fw", Utc = Iso(nowUtc), Text = w.Firmware + " → " + fw, Auto = true });
                    w.Firmware = fw; changed = true;
                }
            }
            if (changed) SaveLocked();
        }
        if (changed) Changed?.Invoke();
        return changed;
    }

    /// <summary>Ручная запись. <c>whenUtc</c> — уже UTC; одометр — в метрах.</summary>
    public bool AddRecord(string address, string kind, DateTime whenUtc, long? odoM, string? note)
    {
        // Kinds that are not manual are refused before any loading.
        if (!GarageKinds.IsManual(kind)) return false;           // авто‑записи руками не заводят
        // A negative odometer is dropped rather than rejecting the record.
        if (odoM != null && odoM < 0) odoM = null;
        string n = (note ?? "").Trim();
        // Notes longer than MaxNoteChars are cut, so a 250-character note keeps its first 200
        // characters.
        if (n.Length > MaxNoteChars) n = n[..MaxNoteChars];
        lock (_gate)
        {
            EnsureLoaded();
            var w = _data.Wheels.FirstOrDefault(x => Same(x.Address, address));
            // An unknown address returns false and nothing is saved or announced.
            if (w == null) return false;
            w.Records.Add(new GarageRecord { Kind = kind, Utc = Iso(whenUtc), OdoM = odoM, Text = n, Auto = false });
            SaveLocked();
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>Метка — запись без одометра и пометки.</summary>
    public bool AddMark(string address, string kind, DateTime whenUtc)
    {
        // Only kinds listed in GarageKinds.Marks are accepted.
        if (Array.IndexOf(GarageKinds.Marks, kind) < 0) return false;
        lock (_gate)
        {
            EnsureLoaded();
            var w = _data.Wheels.FirstOrDefault(x => Same(x.Address, address));
            if (w == null) return false;
            w.Records.Add(new GarageRecord { Kind = kind, Utc = Iso(whenUtc), Auto = false });
            SaveLocked();
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>Сказано недавно: меньше <see cref="TireSayGapHours"/> назад или в тот же местный день.</summary>
    public static bool SaidRecently(DateTime saidUtc, DateTime nowUtc, TimeZoneInfo zone)
    {
        // A saved moment more than ten minutes after now gives false.
        if (saidUtc > nowUtc.AddMinutes(10)) return false;              // часы ушли назад — не решаем
        // Example: if the question was asked 11 hours ago, this returns true because of the gap
        // alone.
        if ((nowUtc - saidUtc).TotalHours < TireSayGapHours) return true;
        // Past the gap, the same local calendar date still counts. Asked at 08:00 and checked at
        // 21:00 the same day gives true. Asked at 20:00 and checked at 09:00 the next day gives
        // false.
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(saidUtc, DateTimeKind.Utc), zone).Date
            == TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), zone).Date;
    }

    /// <summary>«Шину проверял?» уже спрашивали недавно. Find уже вернул копию — замок не нужен.</summary>
    public bool TireSaidToday(string address, DateTime nowUtc)
    {
        var w = Find(address);
        // Uses the device's local time zone for the same-day test.
        return w != null && ParseUtc(w.TireSaidUtc) is { } ts && SaidRecently(ts, nowUtc, TimeZoneInfo.Local);
    }

    /// <summary>Отметить вопрос о шине; false — колеса нет или уже спрашивали недавно.</summary>
    public bool TryMarkTireSaid(string address, DateTime nowUtc)
    {
        // The check and the stamp happen under one lock, so two concurrent callers cannot both get
        // true.
        lock (_gate)
        {
            EnsureLoaded();
            var w = _data.Wheels.FirstOrDefault(x => Same(x.Address, address));
            if (w == null) return false;
            if (ParseUtc(w.TireSaidUtc) is { } ts && SaidRecently(ts, nowUtc, TimeZoneInfo.Local)) return false;
            w.TireSaidUtc = Iso(nowUtc);
            SaveLocked();
            return true;
        }
    }

    /// <summary>Удаляется только ручная запись, совпавшая с <paramref name="record"/>.</summary>
    public bool RemoveRecord(string address, GarageRecord record)
    {
        bool ok;
        lock (_gate)
        {
            EnsureLoaded();
            var w = _data.Wheels.FirstOrDefault(x => Same(x.Address, address));
            // Only manual records are searched, matched through SameAs against the given record.
            var r = w is null ? null : w.Records.FirstOrDefault(x => !x.Auto && x.SameAs(record));
            // A record passed in with Auto set is refused even if a manual match exists; Remove
            // drops only the first matching instance.
            ok = w is not null && r is not null && !record.Auto && w.Records.Remove(r);
            if (ok) SaveLocked();
        }
        if (ok) Changed?.Invoke();
        return ok;
    }

    public bool SetNick(string address, string? nick)
    {
        bool ok = false;
        lock (_gate)
        {
            EnsureLoaded();
            var w = _data.Wheels.FirstOrDefault(x => Same(x.Address, address));
            // A null nick clears it to empty, and longer nicks are cut to 40 characters. The file
            // is saved even when the value did not change.
            if (w != null) { w.Nick = (nick ?? "").Trim(); if (w.Nick.Length > 40) w.Nick = w.Nick[..40]; SaveLocked(); ok = true; }
        }
        if (ok) Changed?.Invoke();
        return ok;
    }

    /// <summary>Колёса прошлых установок — один раз и только если файла гаража ещё не было.</summary>
    public int ImportKnownIfNew(IEnumerable<(string Addr, string? Nick, string? Title)> known, DateTime nowUtc)
    {
        int added = 0;
        lock (_gate)
        {
            EnsureLoaded();
            // Runs only when no garage file existed at load time. An unreadable file still counts
            // as existing, so it never triggers an import.
            if (_fileExisted || _imported) return 0;
            _imported = true;
            // The title element is ignored; the known nick becomes the wheel's Name.
            foreach (var (addr, nick, _) in known)
            {
                // Skips blank addresses and ones already present, including repeats in the same
                // list, because each added wheel is already in _data.
                if (string.IsNullOrWhiteSpace(addr) || _data.Wheels.Any(x => Same(x.Address, addr))) continue;
                string now = Iso(nowUtc);
                var w = new GarageWheel { Address = addr.Trim(), Name = (nick ?? "").Trim(), AddedUtc = now };
                w.Records.Add(new GarageRecord { Kind = "added", Utc = now, Text = "из знакомых колёс", Auto = true });
                _data.Wheels.Add(w);
                added++;
            }
            // Saves even when nothing was added, which creates the file and makes later calls
            // return 0.
            SaveLocked();
        }
        if (added > 0) Changed?.Invoke();
        return added;
    }

    /// <summary>«Продано» — карточка и статистика уходят, записи остаются; второго нажатия нет.</summary>
    public bool MarkSold(string address, DateTime nowUtc)
    {
        bool ok = false;
        lock (_gate)
        {
            EnsureLoaded();
            var w = _data.Wheels.FirstOrDefault(x => Same(x.Address, address));
            // An already sold wheel returns false and gets no second "sold" record.
            if (w != null && !w.IsSold)
            {
                w.SoldUtc = Iso(nowUtc);
                w.Records.Add(new GarageRecord { Kind = "sold", Utc = Iso(nowUtc), Auto = true });
                SaveLocked();
                ok = true;
            }
        }
        if (ok) Changed?.Invoke();
        return ok;
    }

    public bool Delete(string address)
    {
        bool ok;
        // Unlike MarkSold, this removes the wheel with all its records, and every entry matching
        // the address.
        lock (_gate) { EnsureLoaded(); ok = _data.Wheels.RemoveAll(x => Same(x.Address, address)) > 0; if (ok) SaveLocked(); }
        if (ok) Changed?.Invoke();
        return ok;
    }

    /// <summary>Масса райдера; null — не задана (§16). Вне 30…250 кг или NaN — не принимается.</summary>
    public double? RiderWeightKg { get { lock (_gate) { EnsureLoaded(); return _data.RiderWeightKg; } } }

    /// <summary>
    /// Bounds are inclusive, so 30 and 250 pass and 29.9 fails; infinities fail the range test.
    /// </summary>
    public static bool WeightOk(double kg) => !double.IsNaN(kg) && kg >= MinWeightKg && kg <= MaxWeightKg;

    public bool SetRiderWeight(double? kg)
    {
        // null is accepted and clears the weight.
        if (kg is { } v && !WeightOk(v)) return false;
        // Stored rounded to one decimal, e.g. 72.46 becomes 72.5.
        lock (_gate) { EnsureLoaded(); _data.RiderWeightKg = kg is { } r ? Math.Round(r, 1) : null; SaveLocked(); }
        Changed?.Invoke();
        return true;
    }

    /// <summary>Перечитать файл — если его записали мимо этого объекта.</summary>
    public void Reload()
    {
        // Clearing _loaded forces a fresh read; Changed is raised even if nothing differs.
        lock (_gate) { _loaded = false; EnsureLoaded(); }
        Changed?.Invoke();
    }

    /// <summary>
    /// Null is treated as empty, then both sides are trimmed and compared ignoring case.
    /// </summary>
    static bool Same(string? a, string? b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            _fileExisted = System.IO.File.Exists(_file);
            // A missing file is a normal empty garage and sets no LoadProblem.
            if (!_fileExisted) { _data = new GarageFile(); return; }
            // A file containing JSON null also yields an empty garage.
            _data = System.Text.Json.JsonSerializer.Deserialize<GarageFile>(System.IO.File.ReadAllText(_file), Opts) ?? new GarageFile();
            _data.Wheels ??= new List<GarageWheel>();
            // Wheels without an address are dropped because every lookup depends on it.
            _data.Wheels.RemoveAll(w => w == null || string.IsNullOrWhiteSpace(w.Address));
            foreach (var w in _data.Wheels)
            {
                // Null strings become empty so later code can read Length or call Trim without
                // checks, as RecordLine and WheelSub do.
                w.Name ??= ""; w.Nick ??= ""; w.Maker ??= ""; w.Model ??= ""; w.Firmware ??= ""; w.AddedUtc ??= "";
                w.Family ??= "";
                w.Records ??= new List<GarageRecord>();
                w.Records.RemoveAll(r => r == null);
                foreach (var r in w.Records) { r.Kind ??= ""; r.Utc ??= ""; r.Text ??= ""; }
            }
        }
        catch
        {
            // Битый файл откладывается копией; не удалось отложить — писать запрещено, чтобы не затереть его.
            string bad = _file + ".bad-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            bool kept = false;
            // Copy does not overwrite, so if a copy with the same second-resolution name already
            // exists, this fails and writing is blocked.
            try { System.IO.File.Copy(_file, bad, false); kept = true; } catch { }
            _noSave = !kept;
            LoadProblem = kept ? "файл гаража не прочитан — отложен в " + Path.GetFileName(bad)
                               : "файл гаража не прочитан и не отложен — до перезапуска не пишу его";
            _data = new GarageFile();
        }
    }

    void SaveLocked()
    {
        // The change stays in memory only; SaveProblem tells the screen it was not persisted.
        if (_noSave) { SaveProblem = "файл гаража не записан: битый файл не удалось отложить"; return; }
        try
        {
            // The whole file is written to the temporary path and then moved over the real one, so
            // an interrupted write leaves the previous file intact.
            string tmp = _file + ".tmp";
            using (var fs = new System.IO.FileStream(tmp, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                byte[] b = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(_data, Opts));
                fs.Write(b, 0, b.Length); fs.Flush(true);   // без сброса до перекладки нет гарантии сохранности
            }
            System.IO.File.Move(tmp, _file, true);
            // After a successful write the import in ImportKnownIfNew can no longer run.
            _fileExisted = true;
            SaveProblem = null;
        }
        catch (Exception e) { SaveProblem = "файл гаража не записан: " + e.GetType().Name; }
    }
}

/// <summary>Свод по колесу для карточки.</summary>
public sealed class GarageStats
{
    /// <summary>
    /// Counts stitched chains, not raw summaries, so the sums below can span more summaries than
    /// this number.
    /// </summary>
    public int Rides;
    public long DistanceM;
    public int MovingSec;
    public double Km => DistanceM / 1000d;
    public DateTime? LastRideUtc;
    public long? LastOdoM;
    /// <summary>
    /// Starts at zero, so only positive ride temperatures can raise it.
    /// </summary>
    public double MaxTempC;
    public int Alarms;
    /// <summary>Двенадцать недель — по порядку: [0] самая дальняя, [11] текущая (§24).</summary>
    public double[] WeeklyKm = Array.Empty<double>();
}

public static class GarageMatch
{
    /// <summary>
    /// Also the length of GarageStats.WeeklyKm.
    /// </summary>
    public const int Weeks = 12;

    /// <summary>Поездка принадлежит колесу по адресу; без адреса — по имени, и только если такое имя
    /// в гараже одно.</summary>
    public static bool Belongs(RideSummary r, GarageWheel w, IReadOnlyList<GarageWheel> all)
    {
        if (r == null || w == null) return false;
        // When the ride has an address, only the address decides and the name is never consulted.
        if (!string.IsNullOrWhiteSpace(r.Address))
            return string.Equals((r.Address ?? "").Trim(), w.Address.Trim(), StringComparison.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(r.Wheel) || string.IsNullOrWhiteSpace(w.Name)) return false;
        if (!string.Equals(r.Wheel.Trim(), w.Name.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        // The name fallback holds only when exactly one wheel in the list, sold ones included, has
        // that name.
        return all.Count(x => string.Equals((x.Name ?? "").Trim(), r.Wheel.Trim(), StringComparison.OrdinalIgnoreCase)) == 1;
    }

    /// <summary>Записи склеиваются в поездки через <c>RideStitch.Chains()</c>; суммы и недельные
    /// километры — по самим записям (§24).</summary>
    public static GarageStats Stats(GarageWheel w, IEnumerable<RideSummary> rides,
                                   IReadOnlyList<GarageWheel> all, DateTime nowUtc)
    {
        var s = new GarageStats { WeeklyKm = new double[Weeks] };
        var mine = rides.Where(r => Belongs(r, w, all)).ToList();
        // RideStitch.Chains receives only this wheel's rides.
        s.Rides = RideStitch.Chains(mine).Count;
        foreach (var r in mine)
        {
            s.DistanceM += Math.Max(0, r.DistanceM);
            s.MovingSec += Math.Max(0, r.MovingSec);
            s.Alarms += Math.Max(0, r.AlarmCount);
            if (r.MaxTempC > s.MaxTempC) s.MaxTempC = r.MaxTempC;
            // Latest start time among the matched rides.
            if (s.LastRideUtc is null || r.StartedUtc > s.LastRideUtc) s.LastRideUtc = r.StartedUtc;
            // The largest positive end odometer, which need not come from the latest ride.
            if (r.EndOdoM > 0 && (s.LastOdoM is null || r.EndOdoM > s.LastOdoM)) s.LastOdoM = r.EndOdoM;
            // Weeks are seven-day spans counted back from nowUtc, not calendar weeks.
            double weeks = (nowUtc - r.StartedUtc).TotalDays / 7;
            if (weeks < 0 || weeks >= GarageMatch.Weeks) continue;
            // Example: 3 days ago gives 0.43 and bin 11, and 10 days ago gives 1.43 and bin 10. At
            // 84 days or more, or for future rides, the bin is skipped by the check above.
            int bin = (GarageMatch.Weeks - 1) - (int)(weeks);
            s.WeeklyKm[bin] += Math.Max(0, r.DistanceM) / 1000d;
        }
        return s;
    }
}

public static class GarageText
{
    /// <summary>
    /// Each getter looks the text up again through L.T, so the current language is used on every
    /// read.
    /// </summary>
    public static string Empty     => L.T("gbook.text.empty");
    public static string AddTitle  => L.T("gbook.text.add_title");
    public static string AddSub    => L.T("gbook.text.add_sub");
    public static string RemoveAsk => L.T("gbook.text.remove_ask");
    public static string SoldTitle => L.T("gbook.text.sold_title");
    public static string SoldSub   => L.T("gbook.text.sold_sub");
    public static string DeleteTitle => L.T("gbook.text.delete_title");
    public static string DeleteSub => L.T("gbook.text.delete_sub");
    public static string DeleteConfirm => L.T("gbook.text.delete_confirm");
    public static string SoldConfirm => L.T("gbook.text.sold_confirm");
    public static string WeightTitle => L.T("gbook.text.weight_title");
    public static string WeightHint  => L.T("gbook.text.weight_hint");

    /// <summary>Момент записи: сегодня — сейчас, прошлый день — его полдень.</summary>
    public static DateTime RecordWhenUtc(DateTime localDay, DateTime localNow)
        => DateTime.SpecifyKind(localDay.Date == localNow.Date
               ? localNow
               : localDay.Date.AddHours(12), DateTimeKind.Local).ToUniversalTime();

    /// <summary>
    /// The title is shown only when a known nick exists.
    /// </summary>
    public static string? KnownTitle(string knownNick, string knownTitle)
        => !string.IsNullOrWhiteSpace(knownNick) ? knownTitle : null;

    public static string Count(int n) => L.N("gbook.count.wheels.n", n);

    public static string Km(long meters)
    {
        // Negative meters count as zero.
        double km = Math.Max(0, meters) / 1000d;
        var fmt = (System.Globalization.NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        // Uses a non-breaking-space group separator and a comma decimal separator.
        fmt.NumberGroupSeparator = "\u00A0"; fmt.NumberDecimalSeparator = ",";
        // From 100 km the value is rounded and grouped, e.g. 12345678 m gives "12 346". Below that
        // one decimal is shown and a trailing zero dropped, e.g. 5500 m gives "5,5" and 5040 m
        // gives "5".
        return L.F("gbook.km", km >= 100 ? Math.Round(km).ToString("#,0", fmt) : km.ToString("0.#", fmt));
    }

    public static string Date(DateTime utc) => utc.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>Давность по календарным дням; четыре недели и дальше — дата.</summary>
    public static string Ago(DateTime utc, DateTime nowUtc)
    {
        // Counts calendar days between local dates, so a ride late yesterday is "yesterday" even
        // if under 24 hours ago.
        int d = (nowUtc.ToLocalTime().Date - utc.ToLocalTime().Date).Days;
        // Zero or negative, including future moments, reads as today.
        if (d <= 0) return L.T("gbook.ago.today");
        if (d == 1) return L.T("gbook.ago.yesterday");
        if (d < 7) return L.N("gbook.ago.days.n", d);
        // 7 to 27 days become whole weeks rounded down, e.g. 13 days gives 1 week.
        if (d < 28) { int w = d / 7; return L.N("gbook.ago.weeks.n", w); }
        return Date(utc);
    }

    /// <summary>Множественное число (§22): 1 — one, 2–4 — few, прочее — many; 11–14 в любой сотне — many.</summary>
    public static string Plural(int n, string one, string few, string many)
    {
        // Examples: 1, 21 and 101 give one; 2, 3, 4 and 22 give few; 0, 5–20, 11, 111 and 112 give
        // many.
        int m10 = n % 10, m100 = n % 100;
        return m10 == 1 && m100 != 11 ? one : m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14) ? few : many;
    }

    /// <summary>Строка под именем. Подключённое — «на связи», даже если одометра ещё нет.</summary>
    public static string WheelSub(GarageWheel w, long? odoM, DateTime? lastRideUtc, bool connected, DateTime nowUtc)
    {
        // Parts are joined with " · ", and missing parts leave no empty separators.
        var parts = new List<string>();
        if (w.ModelLine.Length > 0) parts.Add(w.ModelLine);
        // A zero or missing odometer is left out.
        if (odoM is { } o && o > 0) parts.Add(Km(o));
        // Sold wins over connected and last ride, and the sold date is shown only when SoldUtc
        // parses.
        if (w.IsSold) parts.Add(L.T("gbook.sub.sold") + (GarageBook.ParseUtc(w.SoldUtc) is { } sd ? " " + Date(sd) : ""));
        else if (connected) parts.Add(L.T("gbook.sub.connected"));
        else if (lastRideUtc is { } rd) parts.Add(Ago(rd, nowUtc));
        return string.Join(" · ", parts);
    }

    /// <summary>Строка записи: вид, текст для прошивки и ручных записей, одометр, если есть.</summary>
    public static string RecordLine(GarageRecord r)
    {
        // Firmware records with text use the firmware template. Manual records with text read
        // "title: text". Anything else shows only the kind's title.
        string s = r.Kind == "fw" && r.Text.Length > 0 ? L.F("gbook.rec.firmware", r.Text)
                 : GarageKinds.IsManual(r.Kind) && r.Text.Length > 0 ? GarageKinds.Title(r.Kind) + ": " + r.Text
                 : GarageKinds.Title(r.Kind);
        // The odometer is appended only when it is positive.
        if (r.OdoM is { } o && o > 0) s += " · " + Km(o);
        return s;
    }
}
