/*
 * Holds one adapter per wheel protocol family and routes incoming BLE frames to them. Until a
 * protocol is recognized, every frame goes to all adapters. The first adapter in list order that
 * reports Recognized becomes current and receives later frames alone, until Reset returns the
 * router to probing. Context values (cell counts, current sign, clock, BLE name) are copied into
 * the adapters so that whichever one is chosen already has them. Candidates and KnownWheelName
 * score adapters by name and service UUIDs before any frames arrive.
 */
using EucAppProject.Mobile.Services.Protocols;
using Microsoft.Maui.Storage;
using EucAppProject.Shared.Domain;
using EucAppProject.Shared.Protocols;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Маршрутизатор кадров над адаптерами моделей. Пока протокол не узнан, каждый
/// кадр получают все адаптеры; выбранным становится первый адаптер, узнавший
/// себя в потоке, и дальше кадры идут только ему.
/// </summary>
public sealed class WheelProtocolRouter
{
    public WheelProtocolRouter()
    {
        VeteranAdapter = new VeteranAdapter();
        InMotionV2Adapter = new InMotionV2Adapter();
        InMotionV1Adapter = new InMotionV1Adapter();
        NinebotAdapter = new NinebotAdapter();
        BegodeAdapter = new BegodeAdapter();
        KingsongAdapter = new KingsongAdapter();
        SvAdapter = new SvAdapter();
        // The order of this list decides ties. If two adapters recognize the stream on the same
        // frame, Push picks the earlier one. Candidates also uses this index when scores are
        // equal.
        Adapters = new IWheelAdapter[]
        { VeteranAdapter, InMotionV2Adapter, InMotionV1Adapter, NinebotAdapter, KingsongAdapter, BegodeAdapter, SvAdapter };
    }

    public IReadOnlyList<IWheelAdapter> Adapters { get; }
    public SvAdapter SvAdapter { get; }
    public VeteranAdapter VeteranAdapter { get; }
    public KingsongAdapter KingsongAdapter { get; }
    public InMotionV2Adapter InMotionV2Adapter { get; }
    public InMotionV1Adapter InMotionV1Adapter { get; }
    public NinebotAdapter NinebotAdapter { get; }
    public BegodeAdapter BegodeAdapter { get; }

    public SvDecoder Sv => SvAdapter.Sv;
    public VeteranDecoder Veteran => VeteranAdapter.Veteran;

    /// <summary>Имя BLE-устройства.</summary>
    public string BleName { get; private set; } = "";

    WheelProtocolKind _kind = WheelProtocolKind.Unknown;
    IWheelAdapter? _current;
    long _bytesBeforeKnown = 0;
    long _bytesIn = 0;

    public WheelProtocolKind Kind => _kind;
    public IWheelAdapter? Current => _current;
    public long BytesBeforeKnown => _bytesBeforeKnown;
    public long BytesIn => _bytesIn;
    /// <summary>
    /// Before recognition, this reads the SV adapter's state.
    /// </summary>
    public SvState State => _current?.State ?? SvAdapter.State;
    public bool Recognized => _kind != WheelProtocolKind.Unknown;

    /// Знак тока из профиля (+1 штатный, −1 перевёрнутый); ставится всем адаптерам.
    public int CurrentSign { get; private set; } = 1;

    public int CellsManual { get; private set; }

    public int CellsByName { get; private set; }

    public int CellsLegacy { get; private set; }

    /// <summary>
    /// A value that fails WheelCells.Valid is stored as 0. Every adapter's State gets the same
    /// values, so the later choice of adapter does not lose them.
    /// </summary>
    public void SetCellsContext(int manual, int byName, int legacy)
    {
        CellsManual = WheelCells.Valid(manual) ? manual : 0;
        CellsByName = WheelCells.Valid(byName) ? byName : 0;
        CellsLegacy = WheelCells.Valid(legacy) ? legacy : 0;
        foreach (var a in Adapters)
        {
            a.State.CellsManual = CellsManual;
            a.State.CellsByName = CellsByName;
            a.State.CellsLegacy = CellsLegacy;
        }
    }

    /// Читаемое имя протокола.
    public static string Name(WheelProtocolKind k) => k switch
    {
        WheelProtocolKind.Begode => "SV168",
        WheelProtocolKind.Veteran => "Veteran / LeaperKim",
        WheelProtocolKind.KingSong => "KingSong",
        WheelProtocolKind.InMotionV2 => "InMotion V2",
        WheelProtocolKind.InMotionV1 => "InMotion V1",
        WheelProtocolKind.NinebotZ => "Ninebot Z",
        WheelProtocolKind.NinebotLegacy => "Ninebot One / S2 / Mini",
        WheelProtocolKind.BegodeStock => L.T("w8d.proto.begode_stock"),
        _ => L.T("w8d.proto.unknown"),
    };

    public string Describe()
    {
        // With no adapter chosen, the text tells apart "bytes arrived but unrecognized" from
        // "nothing received yet".
        if (_current == null)
            return _bytesIn > 0 ? $"протокол не опознан, принято {_bytesIn} байт" : "кадров ещё не было";
        var s = _current.Describe();
        // The CRC counter is shown only while the Veteran protocol is selected.
        if (_kind == WheelProtocolKind.Veteran && Veteran.PacketsBadCrc > 0)
            s += $"  ·  битых по CRC {Veteran.PacketsBadCrc}";
        return s;
    }

    /// Каждый кадр — во все адаптеры; до выбора колеса идёт пробное
    /// впитывание, после — только выбранному.
    public int Push(byte[] data)
    {
        // An empty or null frame is not counted in BytesIn.
        if (data == null || data.Length == 0) return 0;
        _bytesIn += data.Length;
        // After the choice, other adapters stop receiving frames, so their states no longer
        // advance.
        if (_current != null) return _current.Push(data);
        int n = 0;
        // All adapters consume the frame before any of them is checked, so each has seen the same
        // bytes. The return value sums their results.
        foreach (var a in Adapters) n += a.Push(data);
        foreach (var a in Adapters)
        {
            if (!a.Recognized) continue;
            _current = a;
            _kind = a.Kind;
            // The count includes the frame on which recognition happened.
            _bytesBeforeKnown = _bytesIn;
            break;
        }
        return n;
    }

    /// Адаптеры под имя рекламы и список сервисов — в порядке убывания
    /// уверенности, при равной уверенности — в порядке списка.
    public IReadOnlyList<IWheelAdapter> Candidates(string bleName, IReadOnlyCollection<string> serviceUuids)
    {
        // An exception from Hint counts as score 0, and only positive scores are kept. For
        // example, scores [0,3,0,3,1] give adapters at indexes 1, 3, 4.
        var scored = new List<(int Score, int Index, IWheelAdapter Adapter)>();
        for (int i = 0; i < Adapters.Count; i++)
        {
            int s;
            try { s = Adapters[i].Hint(bleName, serviceUuids); }
            catch { s = 0; }
            if (s > 0) scored.Add((s, i, Adapters[i]));
        }
        return scored.OrderByDescending(x => x.Score).ThenBy(x => x.Index)
                     .Select(x => x.Adapter).ToList();
    }

    /// Узнаёт ли хотя бы один адаптер это устройство как колесо с уверенностью не ниже 2.
    public bool KnownWheelName(string bleName, IReadOnlyCollection<string> serviceUuids)
    {
        foreach (var a in Adapters)
        {
            int s;
            try { s = a.Hint(bleName, serviceUuids); }
            catch { s = 0; }
            // Scores of 1 are not enough; the first adapter scoring 2 or more ends the search.
            if (s >= 2) return true;
        }
        return false;
    }

    /// UUID сервисов из строк «svc <uuid>» дерева GATT.
    public static IReadOnlyCollection<string> ServicesFromTree(string? gattTree)
    {
        // The set is case-insensitive, so the same UUID in different case is kept once. For
        // example, the line "  svc ABC " adds "ABC".
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(gattTree)) return set;
        foreach (var line in gattTree.Split('\n'))
        {
            var t = line.Trim();
            if (t.StartsWith("svc ", StringComparison.OrdinalIgnoreCase))
            {
                var u = t[4..].Trim();
                if (u.Length > 0) set.Add(u);
            }
        }
        return set;
    }

    /// <summary>
    /// This property is write-only; the router keeps no copy, and each adapter gets the value.
    /// </summary>
    public Func<DateTime>? Clock
    {
        set { foreach (var a in Adapters) a.Clock = value; }
    }

    /// <summary>
    /// BleName, cell counts and current sign kept by the router are not cleared here.
    /// </summary>
    public void Reset()
    {
        foreach (var a in Adapters) a.Reset();
        _kind = WheelProtocolKind.Unknown;
        _current = null;
        _bytesBeforeKnown = _bytesIn = 0;
    }

    /// Имя BLE-устройства — SV-адаптеру и Begode-адаптеру.
    public void SetBleName(string name)
    {
        BleName = (name ?? "").Trim();
        // Only the SV and Begode adapters receive the name.
        SvAdapter.BleName = BleName;
        BegodeAdapter.BleName = BleName;
    }

    public void SetCurrentSign(int sign)
    {
        // The value passes through CurrentSignRule.Valid before it is stored and copied to every
        // adapter's state.
        CurrentSign = CurrentSignRule.Valid(sign);
        foreach (var a in Adapters) a.State.CurrentSign = CurrentSign;
    }
}
