using System.Text.Json;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Локальное хранилище драга: тесты телефонов, очередь заездов на выгрузку, калибровки колёс.
///
/// Всё это работа гонщика — потеря хоть в какой части выглядит так же гадко,
/// как потерянный заезд. Поэтому JSON пишется атомарно, а держится в памяти
/// (маленький, читаем один раз при старте).
///
/// Привязка к владельцу: тест/очередь заездов записаны ЭТИМ человеком, калибровка — общая для
/// всех его телефонов, но каждая её строка несёт марку телефона.
/// </summary>
public sealed class DragStore
{
    /// <summary>Жёсткое ограничение очереди заездов: телефон без интернета месяц копит — жрём флэш.</summary>
    public const int MaxPending = 50;

    private sealed class Data
    {
        public List<LocalPhoneTest> Tests { get; set; } = [];
        public List<PendingRun> Pending { get; set; } = [];
        public List<DragCalibration> Calibrations { get; set; } = [];
        public string LastDiscipline { get; set; }
        public int LastCalibTarget { get; set; }
        public bool? ServerWheelTime { get; set; }
        public bool? ServerRules214 { get; set; }
        public string DragyAddress { get; set; }
        public string DragyModel { get; set; }
        public bool? ServerDragy { get; set; }
        public double? ServerCalibAgeDays { get; set; }
        public string ServerPhoneStatus { get; set; }
        public bool? ServerOnlyAllowed { get; set; }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _file;
    private Data _d;
    private readonly object _lock = new();

    public DragStore(string file)
    {
        _file = file;
        _d = Load(file);
    }

    private static Data Load(string file)
    {
        try
        {
            if (!File.Exists(file)) return new Data();
            var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(file), Json) ?? new Data();
            d.Tests ??= [];
            d.Pending ??= [];
            d.Calibrations ??= [];
            // битые элементы — выкинуть поштучно, а не терять всё хранилище
            d.Calibrations.RemoveAll(c => c?.Bands == null || c.Bands.Count == 0 || string.IsNullOrEmpty(c.Wheel));
            d.Pending.RemoveAll(x => x?.Run == null);
            d.Tests.RemoveAll(x => x?.Summary == null);
            return d;
        }
        catch (Exception ex)
        {
            // The unreadable file is copied aside before the next Save overwrites it; a failing
            // copy must not stop the start.
            try { File.Copy(file, file + ".bad", true); } catch { }
            AppLog.Warn("DRAG", $"хранилище драга не прочитано ({ex.GetType().Name}) — начато заново, копия .bad");
            return new Data();
        }
    }

    private void Save()
    {
        try { AtomicFile.Write(_file, JsonSerializer.Serialize(_d, Json)); }
        catch (Exception ex) { AppLog.Warn("DRAG", "хранилище драга не записано: " + ex.GetType().Name); }
    }

    /// <summary>
    /// A null owner and an empty one are the same key, so lookups match entries stored with "".
    /// </summary>
    private static string O(string owner) => owner ?? "";

    // ---------------------------------------------------------------- тест телефона

    /// <summary>Последний тест этого телефона ЭТОГО владельца.</summary>
    public LocalPhoneTest PhoneTest(string phoneModel, string owner)
    {
        lock (_lock)
            return _d.Tests.LastOrDefault(t => t.PhoneModel == phoneModel && t.Owner == O(owner));
    }

    /// <summary>Последний тест модели вообще, без владельца: на старте пользователя ещё нет.</summary>
    public LocalPhoneTest PhoneTestAny(string phoneModel)
    {
        lock (_lock)
            return _d.Tests.LastOrDefault(t => t.PhoneModel == phoneModel);
    }

    public DragCalibration LatestCalibration(string phone)
    {
        lock (_lock)
            return _d.Calibrations.Where(c => c.PhoneModel == phone).OrderBy(c => c.AtUtc).LastOrDefault();
    }

    public void SavePhoneTest(LocalPhoneTest t)
    {
        lock (_lock)
        {
            // One test is kept per phone and owner; a new test replaces the old one.
            _d.Tests.RemoveAll(x => x.PhoneModel == t.PhoneModel && x.Owner == t.Owner);
            _d.Tests.Add(t);
            Save();
        }
    }

    /// <summary>
    /// Отметить тест выгруженным. Манифест прочитан до await — пока запрос шёл, гонщик мог
    /// перепройти тест; переписать целиком значит затереть свежую работу старой.
    /// </summary>
    public bool MarkTestSent(LocalPhoneTest sent, long serverId, int verdict, List<DragIssue> why)
    {
        lock (_lock)
        {
            // The test is matched by owner, phone and AtUtc together, so a retest saved while the
            // upload was in flight has a new AtUtc and stays untouched; the method then returns
            // false.
            var i = _d.Tests.FindIndex(x => x.Owner == sent.Owner && x.PhoneModel == sent.PhoneModel && x.AtUtc == sent.AtUtc);
            if (i < 0) return false;
            // Only the server fields are replaced on the current entry, and every other field
            // keeps whatever is stored now.
            _d.Tests[i] = _d.Tests[i] with { ServerId = serverId, Verdict = verdict, Why = why };
            Save();
            return true;
        }
    }

    public IReadOnlyList<LocalPhoneTest> UnsentTests(string owner)
    {
        // An empty owner yields nothing, so tests made before anyone signed in are never listed
        // for upload.
        lock (_lock)
            return _d.Tests.Where(t => t.ServerId == 0 && t.Owner == O(owner) && O(owner).Length > 0).ToList();
    }

    // ---------------------------------------------------------------------- очередь

    public IReadOnlyList<DragRunUploadDto> Pending(string owner)
    {
        lock (_lock)
            return _d.Pending.Where(x => x.Owner == O(owner)).Select(x => x.Run).ToList();
    }

    /// <summary>Заезд лёг в очередь. Дубликат ClientRunId — тихо мимо.</summary>
    public void AddPending(string owner, DragRunUploadDto r)
    {
        lock (_lock)
        {
            // The duplicate check spans all owners, so a ClientRunId already queued under another
            // owner is ignored too.
            if (_d.Pending.Any(x => x.Run.ClientRunId == r.ClientRunId)) return;
            _d.Pending.Add(new PendingRun(O(owner), r));
            // потолок файла: телефон месяц без сети не съест флэш
            var over = 0;
            // Overflow drops from the front, so the oldest runs of any owner go first: with 50
            // queued, adding one removes exactly one.
            while (_d.Pending.Count > MaxPending) { _d.Pending.RemoveAt(0); over++; }
            if (over > 0) AppLog.Warn("DRAG", $"очередь заездов полна — самые старые выброшены: {over}");
            Save();
        }
    }

    public void RemovePending(Guid id)
    {
        lock (_lock)
        {
            if (_d.Pending.RemoveAll(x => x.Run.ClientRunId == id) > 0)
                Save();
        }
    }

    // -------------------------------------------------------------- калибровка колёс

    /// <summary>Калибровка колеса НА ЭТОМ телефоне. Телефон разный — разные уши.</summary>
    public DragCalibration Calibration(string wheel, string phone)
    {
        // Wheel names are trimmed and upper-cased the same way as in SaveCalibration, so " ab "
        // finds an entry saved as "AB".
        var w = (wheel ?? "").Trim().ToUpperInvariant();
        if (w.Length == 0) return null;
        lock (_lock)
            return _d.Calibrations.LastOrDefault(c => c.Wheel == w && c.PhoneModel == phone);
    }

    public void SaveCalibration(DragCalibration c)
    {
        var entry = c with { Wheel = (c.Wheel ?? "").Trim().ToUpperInvariant() };
        // A calibration with no wheel or no bands is not stored, matching the filter applied on
        // load.
        if (entry.Wheel.Length == 0 || entry.Bands == null || entry.Bands.Count == 0) return;
        lock (_lock)
        {
            // One calibration is kept per wheel and phone.
            _d.Calibrations.RemoveAll(x => x.Wheel == entry.Wheel && x.PhoneModel == entry.PhoneModel);
            _d.Calibrations.Add(entry);
            Save();
        }
    }

    public int LastCalibTarget
    {
        // A stored target outside DragCalibRules.Targets, including 0 from a fresh store, reads as
        // the first target.
        get { lock (_lock) return DragCalibRules.Targets.Contains(_d.LastCalibTarget) ? _d.LastCalibTarget : DragCalibRules.Targets[0]; }
        // Setters write to disk only when the value actually changes.
        set { lock (_lock) { if (_d.LastCalibTarget == value) return; _d.LastCalibTarget = value; Save(); } }
    }

    /// <summary>Признак сервера про часы колеса; null — ещё не известно.</summary>
    public bool? ServerWheelTime
    {
        get { lock (_lock) return _d.ServerWheelTime; }
        set { lock (_lock) { if (_d.ServerWheelTime == value) return; _d.ServerWheelTime = value; Save(); } }
    }

    /// <summary>Признак сервера про поддержку правил; null — ещё не известно.</summary>
    public bool? ServerRules214
    {
        get { lock (_lock) return _d.ServerRules214; }
        set { lock (_lock) { if (_d.ServerRules214 == value) return; _d.ServerRules214 = value; Save(); } }
    }

    /// <summary>
    /// Последний адрес адаптера, с которым гонщик спарил телефон, и его модель. Живёт здесь, а не
    /// в модели представления: сменился адаптер — следующему старту нужен именно он,
    /// а не тот, который был при запуске приложения.
    /// </summary>
    public string DragyAddress { get { lock (_lock) return _d.DragyAddress ?? ""; } }
    public string DragyModel { get { lock (_lock) return _d.DragyModel ?? ""; } }

    /// <summary>Запомнить адаптер; пустой адрес — «никого», модель без адреса не храним.</summary>
    public void RememberDragy(string address, string model)
    {
        lock (_lock)
        {
            var m = DragyProtocol.CleanModel(model);
            // The comparison uses the raw address, so a padded address equal after trimming still
            // rewrites the same values.
            if (_d.DragyAddress == address && _d.DragyModel == m) return;
            _d.DragyAddress = string.IsNullOrWhiteSpace(address) ? null : address.Trim();
            // A model is kept only next to an address: a blank address clears both.
            _d.DragyModel = _d.DragyAddress == null ? null : m;
            Save();
        }
    }

    /// <summary>Забыть адаптер — значит забыть и его модель.</summary>
    public void ForgetDragy() => RememberDragy("", "");

    /// <summary>Признак сервера про драг-адаптер; null — ещё не известно.</summary>
    public bool? ServerDragy
    {
        get { lock (_lock) return _d.ServerDragy; }
        set { lock (_lock) { if (_d.ServerDragy == value) return; _d.ServerDragy = value; Save(); } }
    }

    /// <summary>
    /// Допустимый возраст калибровки по данным ЭТОГО сервера, дней.
    /// Null — данных нет.
    /// </summary>
    public double? ServerCalibAgeDays
    {
        get { lock (_lock) return _d.ServerCalibAgeDays; }
        set { lock (_lock) { if (_d.ServerCalibAgeDays == value) return; _d.ServerCalibAgeDays = value; Save(); } }
    }

    /// <summary>
    /// Состояние телефона по последним данным сервера; null — данных нет.
    /// </summary>
    public string ServerPhoneStatus
    {
        get { lock (_lock) return _d.ServerPhoneStatus; }
        set { lock (_lock) { if (_d.ServerPhoneStatus == value) return; _d.ServerPhoneStatus = value; Save(); } }
    }

    /// <summary>Признак сервера о допуске; null — ещё не известно.</summary>
    public bool? ServerOnlyAllowed
    {
        get { lock (_lock) return _d.ServerOnlyAllowed; }
        set { lock (_lock) { if (_d.ServerOnlyAllowed == value) return; _d.ServerOnlyAllowed = value; Save(); } }
    }

    /// <summary>
    /// Пороги автокалибровки — из данных этого сервера: допустимый возраст калибровки берём его.
    /// Нет данных — пороги по умолчанию.
    /// </summary>
    public DragThresholds AutoCalibThresholds()
    {
        // The property takes the lock itself, so reading it here needs no outer lock.
        var age = ServerCalibAgeDays;
        // Null, zero and negative ages all fall back to the defaults; a 30.5 becomes
        // MaxCalibAgeDays = 30.5.
        if (age is not > 0) return DragThresholds.Default;
        return DragThresholds.Default with { MaxCalibAgeDays = age.Value };
    }

    /// <summary>Дисциплина прошлой тренировки — чтобы экран открылся, как в прошлый раз.</summary>
    public string LastDiscipline
    {
        get { lock (_lock) return _d.LastDiscipline; }
        set { lock (_lock) { if (_d.LastDiscipline == value) return; _d.LastDiscipline = value; Save(); } }
    }

    /// <summary>
    /// Разгрести очередь по порядку. send посылает один заезд: true — ушёл, false или исключение —
    /// остановиться, чтобы следующие заезды не ушли вперемешку и сервер не принял их не в том порядке.
    /// </summary>
    public async Task<int> FlushAsync(string owner, Func<DragRunUploadDto, Task<bool>> send)
    {
        // Without an owner nothing is sent, matching UnsentTests, which returns nothing for an
        // empty owner.
        if (O(owner).Length == 0) return 0;
        var sent = 0;
        // Pending returns a copy taken under the lock, so RemovePending during the loop does not
        // disturb the enumeration.
        foreach (var r in Pending(owner))
        {
            bool ok;
            try { ok = await send(r); }
            catch { ok = false; }
            if (!ok) break;
            // A run leaves the queue only after send reports true, so a crash mid-flush resends it
            // rather than losing it.
            RemovePending(r.ClientRunId);
            sent++;
        }
        return sent;
    }
}
