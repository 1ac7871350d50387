using System.Text.Json.Serialization;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Именованный набор значений параметров колеса, чтобы применить его позже.</summary>
public sealed class WheelParamPreset
{
    public const int ScaleNow = 1;

    public const string PedalsDroppedNote = "Режим педалей из набора убран: до 2.0.36 он читался с колеса наоборот. Сохраните набор заново.";

    [JsonPropertyName("name")] public string Name { get; set; } = "";

    /// <summary>ID параметра → значение.</summary>
    [JsonPropertyName("values")] public Dictionary<string, int> Values { get; set; } = new();

    [JsonPropertyName("saved")] public DateTime SavedUtc { get; set; }
    [JsonPropertyName("note")] public string Note { get; set; } = "";
    [JsonPropertyName("pedal")] public int PedalMode { get; set; }

    /// <summary>С какого протокола сохранён: лимиты и протокол разные.</summary>
    [JsonPropertyName("proto")] public string Protocol { get; set; } = "sv";

    /// <summary>Идентификатор набора.</summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";

    /// <summary>На каком колесе набор — чужое не трогаем молча.</summary>
    [JsonPropertyName("wheel")] public string Wheel { get; set; } = "";
    [JsonPropertyName("wheelName")] public string WheelName { get; set; } = "";
    /// <summary>Масштаб значений: 0 старый, 1 текущий.</summary>
    [JsonPropertyName("scale")]
    public int Scale { get; set; }

    /// <summary>Режим педалей (gw_pedals) из набора убран при переходе на
    /// текущий масштаб.</summary>
    [JsonPropertyName("pedfix")]
    public bool PedalsDropped { get; set; }

    public static string PedalsDroppedShort => L.T("wppres.pedals_dropped_short");

    /// <summary>Режим педалей убран из набора, и в Values его нет.</summary>
    [JsonIgnore]
    public bool PedalsMissing => PedalsDropped && !Values.ContainsKey("gw_pedals");


    /// <summary>Переводит старый набор (масштаб 0) на текущий масштаб.
    /// gw_pedals старого набора не переносится: он убирается здесь с видимой
    /// пометкой, а не выдаётся за сохранённый.
    /// Возвращает false, если набор уже на текущем масштабе.</summary>
    public bool FixScale()
    {
        // Idempotent: a set already on ScaleNow is left untouched and reports false.
        if (Scale >= ScaleNow) return false;
        Scale = ScaleNow;
        // gw_pedals убирается и помечается только в наборах GW.
        if (Protocol == "begode" && Values.Remove("gw_pedals"))
        {
            PedalsDropped = true;
            Note = string.IsNullOrWhiteSpace(Note) ? PedalsDroppedNote
                : Note.Trim() + " " + PedalsDroppedNote;
        }
        return true;
    }

    /// <summary>Набор без привязки к колесу (писался до 1.9.16) — не применяется.</summary>
    [JsonIgnore] public bool Legacy => string.IsNullOrEmpty(Wheel);

    /// <summary>
    /// Sets without a wheel binding never match any address, so they are never applied.
    /// </summary>
    public bool ForWheel(string address) => !Legacy && PresetWheelKey.Same(Wheel, address);

    /// <summary>
    /// First 12 hex characters of a GUID without dashes, e.g. "3f2a9c0b1d4e".
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..12];

    public WheelParamPreset Copy() => new()
    {
        Name = Name, Values = new Dictionary<string, int>(Values), Note = Note,
        SavedUtc = SavedUtc, PedalMode = PedalMode, Protocol = Protocol, Scale = Scale, PedalsDropped = PedalsDropped,
        Id = Id, Wheel = Wheel, WheelName = WheelName,
    };

    /// <summary>Параметры, которые в набор НЕ берём даже вручную: перекладка
    /// PIN/прошивки через чужие наборы опаснее любой лимитной проверки.</summary>
    public static bool NotForPreset(WheelParam p)
        => p == null || !p.Writable || p.IsAction || p.Id.EndsWith("_lock", StringComparison.Ordinal)
           || p.Id is "i1_pin" or "im_transport";

    /// <summary>По умолчанию в выбор идут только документированные параметры с
    /// подтвержденным ответом на запись.</summary>
    public static bool DefaultOn(WheelParam p)
    {
        if (NotForPreset(p)) return false;
        // Beyond the exclusions, a parameter also needs either a non-default Kind or a write echo.
        return p.Documented && (p.Kind != default || p.HasEcho);
    }

    /// <summary>Что РЕАЛЬНО изменится при применении набора: только отличающиеся
    /// от текущих значений колеса. Значение нечитаемо (KS) — применяется как есть.</summary>
    public IReadOnlyList<(WheelParam W, int? Old, int Target)> PlanApply(IWheelAdapter a)
    {
        var plan = new List<(WheelParam, int?, int)>();
        if (!ForAdapter(a)) return plan;
        foreach (var p in a.Params)
        {
            if (NotForPreset(p)) continue;          // ручной набор не несет PIN/лимиты
            if (!Values.TryGetValue(p.Id, out var want)) continue;
            // Stored values outside the adapter's current Min..Max are skipped rather than
            // clamped.
            if (want < p.Min || want > p.Max) continue;
            int? cur = null;
            // A read failure counts as unreadable: cur stays null and the value is planned anyway.
            try { cur = a.Read(p); } catch { }
            // Only an equal, known current value is skipped; unknown current values are always
            // written.
            if (cur != null && cur.Value == want) continue;
            plan.Add((p, cur, want));
        }
        return plan;
    }

    /// <summary>Снимок адаптера для выборочного сохранения; PIN выключен, а
    /// технические/прошивочные команды не приходят.</summary>
    public static WheelParamPreset? FromAdapterPicked(string name, IWheelAdapter a,
        IEnumerable<string> ids, string wheel, string wheelName, DateTime utc,
        IReadOnlyDictionary<string, int>? chosen = null)
    {
        if (string.IsNullOrWhiteSpace(name) || a == null || string.IsNullOrWhiteSpace(wheel)) return null;
        // A null id list selects nothing, so the result is null.
        var set = new HashSet<string>(ids ?? Array.Empty<string>());
        var p = new WheelParamPreset
        {
            Name = name.Trim(), SavedUtc = utc, Protocol = a.Id,
            Id = NewId(), Scale = ScaleNow, Wheel = PresetWheelKey.Of(wheel), WheelName = (wheelName ?? "").Trim(),
        };
        foreach (var param in a.Params)
        {
            if (NotForPreset(param) || !set.Contains(param.Id)) continue;
            int? value = null;
            try { value = a.Read(param); } catch { }
            // A chosen value is used only when the wheel gave no reading and the parameter has no
            // echo.
            if (value == null && !param.HasEcho && chosen != null && chosen.TryGetValue(param.Id, out var c))
                value = c;                       // KingSong: только явно указанная команда
            // Out-of-range values are dropped; if none remain, no set is produced.
            if (value != null && value.Value >= param.Min && value.Value <= param.Max)
                p.Values[param.Id] = value.Value;
        }
        if (p.Values.Count == 0) return null;
        var pedal = a.Params.FirstOrDefault(x => x.Id == "pedal");
        // A failing or null pedal read leaves PedalMode at 0.
        if (pedal != null) { try { p.PedalMode = a.Read(pedal) ?? 0; } catch { } }
        return p;
    }

    /// <summary>Краткий список для жизненной картины: что набор ДЕЛАЕТ, а не
    /// «параметров: N». Берутся значимые параметры, которые колесо читает.</summary>
    public string Summary(IWheelAdapter a, int max = 4)
    {
        // Without an adapter, falls back to the count and date text.
        if (a == null) return Describe();
        var parts = new List<string>();
        foreach (var p in a.Params)
        {
            if (!Values.TryGetValue(p.Id, out var v)) continue;
            parts.Add($"{Lower(p.Title)} {WheelParams.Format(p, v)}");
            // Stops after max entries; the rest is shown as a "more" count, e.g. 7 values with max
            // 4 gives 4 entries plus more = 3.
            if (parts.Count >= max) break;
        }
        var more = Values.Count - parts.Count;
        var body = parts.Count == 0 ? Describe() : string.Join(" · ", parts) + (more > 0 ? L.F("wppres.more", more) : "");
        // The pedal-dropped marker is shown even when no values remain.
        return PedalsMissing ? (Values.Count == 0 ? PedalsDroppedShort : body + " · " + PedalsDroppedShort) : body;
    }

    /// <summary>
    /// Lowercases only the first character, using Russian culture rules.
    /// </summary>
    static string Lower(string s) => s.Length == 0 ? s
        : char.ToLower(s[0], System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + s[1..];

    // ---------------- новый путь: WheelParam адаптера ----------------

    /// <summary>Набор относится к этому протоколу: лимиты и ответы разные.</summary>
    public bool ForAdapter(IWheelAdapter a)
        => a != null && string.Equals(Protocol, a.Id, StringComparison.OrdinalIgnoreCase);

    public static WheelParamPreset? FromAdapter(string name, IWheelAdapter a, DateTime utc)
    {
        if (string.IsNullOrWhiteSpace(name) || a == null) return null;
        var p = new WheelParamPreset { Name = name.Trim(), SavedUtc = utc, Protocol = a.Id, Scale = ScaleNow };
        foreach (var param in a.Params)
        {
            // Unlike FromAdapterPicked, this takes every parameter outside NotForPreset that has
            // an echo, and does not catch read exceptions.
            if (NotForPreset(param) || !param.HasEcho) continue;
            var v = a.Read(param);
            if (v != null) p.Values[param.Id] = v.Value;
        }
        if (p.Values.Count == 0) return null;
        var pedal = a.Params.FirstOrDefault(x => x.Id == "pedal");
        // Unlike FromAdapterPicked, a throwing pedal read is not caught here.
        if (pedal != null) p.PedalMode = a.Read(pedal) ?? 0;
        return p;
    }

    public IReadOnlyList<(WheelParam P, int Cur, int Want)> Plan(IWheelAdapter a)
    {
        var plan = new List<(WheelParam, int, int)>();
        if (!ForAdapter(a)) return plan;
        foreach (var p in a.Params)
        {
            if (NotForPreset(p)) continue;
            if (!Values.TryGetValue(p.Id, out var want)) continue;
            if (want < p.Min || want > p.Max) continue;
            var cur = a.Read(p);
            // Unlike PlanApply, an unreadable current value excludes the parameter.
            if (cur == null || cur.Value == want) continue;
            plan.Add((p, cur.Value, want));
        }
        return plan;
    }

    /// <summary>Трогает параметры поворота/тока → на Gotway нужен перезапуск.</summary>
    [JsonIgnore]
    public bool TouchesPid
    {
        get
        {
            foreach (var id in Values.Keys)
            {
                // Ids unknown to WheelParams are ignored.
                var p = WheelParams.Find(id);
                if (p != null && (p.Group == WheelParams.GroupHoriz
                    || p.Group == WheelParams.GroupCurrent
                    || p.Group == WheelParams.GroupComp)) return true;
            }
            return false;
        }
    }

    // ---------------- снимок и план ----------------

    public static WheelParamPreset? FromState(string name, SvState s, DateTime utc)
    {
        if (string.IsNullOrWhiteSpace(name) || s == null) return null;
        // Protocol keeps its default "sv", which ties this set to the state-based path.
        var p = new WheelParamPreset { Name = name.Trim(), SavedUtc = utc, Scale = ScaleNow };
        foreach (var w in WheelParams.All)
        {
            if (!w.Writable) continue;   // ярлыки (только чтение) в наборе не нужны
            var v = WheelParams.Read(w, s);
            if (v != null) p.Values[w.Id] = v.Value;
        }
        if (p.Values.Count == 0) return null;
        var pedal = WheelParams.Find("pedal");
        p.PedalMode = pedal == null ? 0 : WheelParams.Read(pedal, s) ?? 0;
        return p;
    }

    /// <summary>Параметры, значение которых ОТЛИЧАЕТСЯ от колеса и лимит известен.
    /// Неизвестный лимит (не читался) пропускаем: писать вслепую нельзя.</summary>
    public IReadOnlyList<(WheelParam P, int Cur, int Want)> Plan(SvState s)
    {
        var plan = new List<(WheelParam, int, int)>();
        if (s == null) return plan;
        foreach (var p in WheelParams.All)
        {
            if (!p.Writable) continue;
            if (!Values.TryGetValue(p.Id, out var want)) continue;
            // The range comes from WheelParams.InRange rather than adapter limits.
            if (!WheelParams.InRange(p, want)) continue;
            var cur = WheelParams.Read(p, s);
            if (cur == null || cur.Value == want) continue;
            plan.Add((p, cur.Value, want));
        }
        return plan;
    }

    public string Describe()
    {
        // Day and month only, in local time with fixed format, e.g. "05.03 14:07".
        var when = SavedUtc == default ? "" : "  ·  " + SavedUtc.ToLocalTime().ToString("dd.MM HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        return L.N("wppres.params.n", Values.Count) + when + (PedalMode > 0 ? "  ·  " + WheelParams.PedalModeName(PedalMode) : "");
    }
}
