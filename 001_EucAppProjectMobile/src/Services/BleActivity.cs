namespace EucAppProject.Mobile.Services;

/// <summary>На чём BLE-сервис сейчас занят.</summary>
public enum BleStage
{
    /// <summary>Ничего не запущено</summary>
    Idle,
    /// <summary>Ищу колесо</summary>
    Scanning,
    /// <summary>Открываю соединение</summary>
    Connecting,
    /// <summary>Читаю список сервисов колеса</summary>
    Discovering,
    /// <summary>Включаю канал входящих пакетов</summary>
    Subscribing,
    /// <summary>Подключены, ждём первый входящий пакет</summary>
    Waiting,
    /// <summary>Данные идут</summary>
    Live,
    /// <summary>Заново открываю соединение после обрыва</summary>
    Reconnecting,
    /// <summary>Один из шагов подключения не прошёл</summary>
    Failed,
    // Names the connect code reads the same stages by.
    Interviewing = Discovering,
    TransferReady = Subscribing,
    Connected = Waiting,
    Ready = Live,
}

/// <summary>Стадия BLE-соединения, пояснение к ней и момент, с которого она держится. Читается и пишется из разных потоков, поэтому всё под замком.</summary>
public sealed class BleActivity
{
    /// <summary>
    /// One lock guards the stage, the detail and the start time together, so a reader never gets a
    /// stage paired with another stage's start time.
    /// </summary>
    private readonly object _gate = new();

    private BleStage     _stage = BleStage.Idle;
    private string       _detail = "";
    private DateTime     _sinceUtc = DateTime.UtcNow;

    public BleStage Stage { get { lock (_gate) return _stage; } }

    public string   Detail { get { lock (_gate) return _detail; } }

    public DateTime SinceUtc { get { lock (_gate) return _sinceUtc; } }

    /// <summary>Сбрасывает отсчёт времени, лишь когда стадия сменилась по-настоящему: запись той же стадии, что уже была, время не трогает.</summary>
    public void Set(BleStage stage, string detail = "",
                    DateTime? utc = null)
    {
        lock (_gate)
        {
            // Writing the same stage again only replaces the detail, so a repeated Set keeps
            // counting from when that stage began.
            if (_stage != stage)
                _sinceUtc = utc ?? DateTime.UtcNow;
            _stage  = stage;
            // A null detail is stored as empty, so Describe needs only the IsNullOrEmpty test.
            _detail = detail ?? "";
        }
    }

    /// <summary>
    /// This goes through Set, so the clock restarts only if the stage was not already Idle.
    /// </summary>
    public void Reset()
        => Set(BleStage.Idle);

    /// <summary>Название стадии для показа пользователю.</summary>
    public static string Name(BleStage s)
        => s switch
        {
            BleStage.Scanning     => L.T("bleact.scan"),
            BleStage.Connecting   => L.T("bleact.connect"),
            BleStage.Discovering  => L.T("bleact.services"),
            BleStage.Subscribing  => L.T("bleact.subscribe"),
            BleStage.Waiting      => L.T("bleact.first_frames"),
            BleStage.Live         => L.T("bleact.live"),
            BleStage.Reconnecting => L.T("bleact.recover"),
            BleStage.Failed       => L.T("bleact.failed"),
            _ => L.T("bleact.free"),
        };

    /// <summary>Стадия, пояснение к ней и сколько секунд она уже держится.</summary>
    public string Describe(DateTime? nowUtc = null)
    {
        BleStage stage; string detail; DateTime since;
        // All three fields are copied under one lock, and the text is built outside it.
        lock (_gate) { stage = _stage; detail = _detail; since = _sinceUtc; }

        string s = Name(stage);
        if (!string.IsNullOrEmpty(detail)) s += " · " + detail;

        // Для Idle и Live время не показывается, первые две секунды тоже.
        if (stage is not (BleStage.Idle or BleStage.Live))
        {
            // Clamped at zero so that a start time later than now never shows a negative count.
            // Example: 7.9 s in a stage truncates to 7.
            int secInStage = (int)Math.Max(0, ((nowUtc ?? DateTime.UtcNow) - since).TotalSeconds);
            if (secInStage >= 2) s += "  (" + secInStage + " " +L.T("bleact.sec") + ")";
        }
        return s;
    }

    /// <summary>Подключение в работе: поиск, соединение, чтение сервисов, подписка или переподключение.</summary>
    public bool Busy
    {
        get
        {
            lock (_gate)
            {
                var s = _stage;
                return s is BleStage.Scanning or BleStage.Connecting
                            or BleStage.Discovering or BleStage.Subscribing
                        || s == BleStage.Reconnecting;
            }
        }
    }

    /// <summary>Подключение зависло: стадия, кроме Idle, Live и Failed, держится не меньше <see cref="StuckAfterSec"/> секунд.</summary>
    public bool LooksStuck(DateTime? nowUtc = null)
    {
        BleStage stage; DateTime since;
        lock (_gate) { stage = _stage; since = _sinceUtc; }
        // Failed is excluded too, so a failed attempt left standing is never reported as stuck.
        // Example: Connecting since 12:00:00 counts as stuck from 12:00:10 on.
        return stage is not (BleStage.Idle or BleStage.Live
                                  or BleStage.Failed)
            && (nowUtc ?? DateTime.UtcNow) - since
               >= TimeSpan.FromSeconds(StuckAfterSec);
    }

    /// <summary>Через сколько секунд подключение считается зависшим.</summary>
    public const int StuckAfterSec = 10;
}
