/*
 * Holds the catalogue of wheel settings and the only conversions between displayed values and the
 * bytes sent to and read from the wheel. Each parameter names a frame and a byte offset. Read
 * decodes the live SvState with FromWire, Command encodes a checked display value with ToWire into
 * a three-byte command, and Format and Extra turn values into text. CanWrite decides from
 * connection, telemetry and speed whether writing is allowed at all, while Command does the
 * per-parameter checks.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>
/// Чтение и проверяемая запись настроек колеса.
///   1) «Боковой наклон» дополнительно показывается значением percent*1.2;
///   2) «Угол разворота» дополнительно показывается умноженным на 4;
///   3) проверка после записи — эхо команды колесом.
/// </summary>
public static class WheelParams
{
    /// <summary>
    /// Compared with the absolute speed, so reversing counts too; exactly 3.0 still passes because
    /// the test is strictly greater.
    /// </summary>
    public const double MaxSpeedForWrite = 3.0;

    /// <summary>
    /// Also quoted to the user in the NoEcho message, divided by 1000.
    /// </summary>
    public const int EchoWaitMs = 1500;

    /// <summary>
    /// Inclusive bounds; they also set the range of the pedal entry and of the names PedalModeNames
    /// produces.
    /// </summary>
    public const int PedalModeMin = 1, PedalModeMax = 4;

    /// <summary>Режим педали, при котором жив PID-контур.</summary>
    public const int PidActiveMode = 4;

    /// <summary>
    /// Group titles are localized on each read, and InGroup matches parameters against this same
    /// string.
    /// </summary>
    public static string GroupMain => L.T("wparam.group.main");
    public static string GroupComp => L.T("wparam.group.comp");
    public static string GroupHoriz => L.T("wparam.group.horiz");
    public static string GroupCurrent => L.T("wparam.group.current");
    public static string GroupRead => L.T("wparam.group.read");

    /// <summary>
    /// A new list, with titles and notes localized, is built on every access, and Find, InGroup and
    /// both snapshot Diffs go through it. Settings-frame offsets 0 to 15 are each used exactly
    /// once; the modes frame supplies offsets 4 and 1. The beep entry has an empty command string
    /// and is ReadOnly.
    /// </summary>
    public static IReadOnlyList<WheelParam> All => new List<WheelParam>
    {
        new("pedal",L.T("wparam.p.pedal.title"),"pm",WheelParamFrame.Modes,4,WheelParamKind.Mode,PedalModeMin,PedalModeMax,"",GroupMain,
            L.T("wparam.p.pedal.note"),false,-1),
        new("brake",L.T("wparam.p.brake.title"),"BA",WheelParamFrame.Settings,1,WheelParamKind.Percent,0,100,"%",GroupMain,
            L.T("wparam.p.brake.note")),
        new("turn360",L.T("wparam.p.turn360.title"),"RC",WheelParamFrame.Settings,2,WheelParamKind.Toggle,0,1,"",GroupMain),
        new("turnangle",L.T("wparam.p.turnangle.title"),"rs",WheelParamFrame.Settings,3,WheelParamKind.Number,0,255,"",GroupMain,L.T("wparam.p.turnangle.note"),false),
        new("extreme",L.T("wparam.p.extreme.title"),"EM",WheelParamFrame.Settings,0,WheelParamKind.Toggle,0,1,"",GroupMain,
            L.T("wparam.p.extreme.note")),
        new("advanced",L.T("wparam.p.advanced.title"),"as",WheelParamFrame.Settings,4,WheelParamKind.Toggle,0,1,"",GroupMain,
            L.T("wparam.p.advanced.note")),

        new("hc",L.T("wparam.p.hc.title"),"hc",WheelParamFrame.Settings,8,WheelParamKind.Number,0,255,"",GroupComp),
        new("hf",L.T("wparam.p.hf.title"),"hf",WheelParamFrame.Settings,9,WheelParamKind.Number,0,255,"",GroupComp),
        new("ac",L.T("wparam.p.ac.title"),"ac",WheelParamFrame.Settings,10,WheelParamKind.Number,0,255,"",GroupComp,
            L.T("wparam.p.ac.note")),
        new("tc",L.T("wparam.p.tc.title"),"tc",WheelParamFrame.Settings,11,WheelParamKind.Number,0,255,"",GroupComp,
            L.T("wparam.p.tc.note"),false),

        new("hp",L.T("wparam.p.hp.title"),"hp",WheelParamFrame.Settings,5,WheelParamKind.Number,0,255,"",GroupHoriz,
            L.T("wparam.p.hp.note")),
        new("hi",L.T("wparam.p.hi.title"),"hi",WheelParamFrame.Settings,6,WheelParamKind.Number,0,255,"",GroupHoriz),
        new("hd",L.T("wparam.p.hd.title"),"hd",WheelParamFrame.Settings,7,WheelParamKind.Number,0,255,"",GroupHoriz),

        new("cp",L.T("wparam.p.cp.title"),"cp",WheelParamFrame.Settings,12,WheelParamKind.Number,0,255,"",GroupCurrent),
        new("ci",L.T("wparam.p.ci.title"),"ci",WheelParamFrame.Settings,13,WheelParamKind.Number,0,255,"",GroupCurrent,L.T("wparam.p.ci.note")),
        new("dp",L.T("wparam.p.dp.title"),"dp",WheelParamFrame.Settings,14,WheelParamKind.Number,0,255,"",GroupCurrent),
        new("di",L.T("wparam.p.di.title"),"di",WheelParamFrame.Settings,15,WheelParamKind.Number,0,255,"",GroupCurrent),

        new("beep",L.T("wparam.p.beep.title"),"",WheelParamFrame.Modes,1,WheelParamKind.ReadOnly,0,100,"%",GroupRead,
            L.T("wparam.p.beep.note")),
    };

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public static WheelParam Find(string id) => All.FirstOrDefault(p => p.Id == id);

    public static IReadOnlyList<string> Groups => new[]
    {
        GroupMain, GroupComp, GroupHoriz, GroupCurrent, GroupRead
    };

    public static IReadOnlyList<WheelParam> InGroup(string group) => All.Where(p => p.Group == group).ToList();

    /// <summary>
    /// Modes 1 to 4 get the normal name, other positive values get the unknown-mode text with the
    /// number, and 0 or below get a dash; for example, 6 gives the unknown text with 6.
    /// </summary>
    public static string PedalModeName(int mode) => mode is >= PedalModeMin and <= PedalModeMax
        ? L.F("wparam.pedal.mode", mode)
        : (mode > 0 ? L.F("wparam.pedal.mode_unknown", mode) : "—");

    /// <summary>
    /// Range(1, 4) yields 1 to 4, matching PedalModeMin through PedalModeMax.
    /// </summary>
    public static IReadOnlyList<string> PedalModeNames => Enumerable.Range(1, 4)
        .Select(i => L.F("wparam.pedal.mode", i)).ToArray();

    /// <summary>Команда записи: чистая функция от (параметр, отображаемое значение).
    ///  null = запись недопустима: параметр только для чтения или значение вне диапазона.</summary>
    public static byte[] Command(WheelParam p, int display)
    {
        if (p == null || !p.Writable) return null;
        if (!InRange(p, display)) return null;
        int wire = ToWire(p, display);
        // The range check is done on the display value; after CmdOffset is added, the result must
        // still fit in one byte. For example, with an offset of 10, a display value of 250 gives
        // 260 and is refused.
        if (wire is < 0 or > 255) return null;
        // The first two characters of Cmd become the first two bytes and the wire value becomes
        // the third, which WheelPing.IsHarmless compares against.
        return new[] { (byte)p.Cmd[0], (byte)p.Cmd[1], (byte)wire };
    }

    /// <summary>
    /// Both bounds are inclusive, and a null parameter is never in range.
    /// </summary>
    public static bool InRange(WheelParam p, int display) =>
        p != null && display >= p.Min && display <= p.Max;

    // ---------------- Пересчёты (единственные места, где они есть) ----------------

    /// <summary>Передаваемое значение = отображаемое + CmdOffset.</summary>
    public static int ToWire(WheelParam p, int display) => display + p.CmdOffset;

    /// <summary>Отображаемое значение = эхо колеса − EchoOffset.</summary>
    public static int FromWire(WheelParam p, int echo) => echo - p.EchoOffset;

    /// <summary>
    /// Picks the buffer by frame. Returns null when either argument is null, when that frame has
    /// not been received or when the offset lies outside the buffer; otherwise returns the raw byte
    /// (0–255) minus EchoOffset.
    /// </summary>
    public static int? Read(WheelParam p, SvState s)
    {
        if (p == null || s == null) return null;
        byte[] buf;
        if (p.Frame == WheelParamFrame.Settings)
        {
            if (!s.HasSettings) return null;
            buf = s.Settings;
        }
        else
        {
            if (!s.HasModes) return null;
            buf = s.Modes;
        }
        if (p.Offset < 0 || p.Offset >= buf.Length) return null;
        return FromWire(p, buf[p.Offset]);
    }

    /// <summary>
    /// p must not be null. Action parameters show nothing even when they have a value, a null value
    /// shows a dash, and an option title, when the parameter defines one for the value, takes
    /// priority over the kind-based text.
    /// </summary>
    public static string Format(WheelParam p, int? v)
    {
        if (p.Kind == WheelParamKind.Action) return "";
        if (v == null) return "—";
        int x = v.Value;
        string opt = p.OptionTitle(x);
        if (opt != null) return opt;
        // Any non-zero toggle counts as on; numbers get the unit only when one is set.
        return p.Kind switch
        {
            WheelParamKind.Toggle => x != 0 ? L.T("wparam.toggle.on") : L.T("wparam.toggle.off"),
            WheelParamKind.Mode => PedalModeName(x),
            WheelParamKind.Percent => x + " %",
            _ => string.IsNullOrEmpty(p.Unit) ? $"{x}" : $"{x} {p.Unit}"
        };
    }

    /// <summary>Производное значение, показываемое рядом с сырым (боковой наклон и угол разворота).</summary>
    public static string Extra(WheelParam p, int? v)
    {
        // Worked values: brake 55 gives 66 and brake 42 gives 50,4; turnangle 30 gives 120. Other
        // parameters and a null value give an empty string.
        if (v == null) return "";
        if (p.Id == "brake") return L.F("wparam.extra.brake", F1(v.Value * 1.2));
        if (p.Id == "turnangle") return L.F("wparam.extra.turnangle", v.Value * 4);
        return "";
    }

    /// <summary>
    /// Rounds to at most one decimal and uses a comma as the separator: 2.345 becomes 2,3 and 4.0
    /// becomes 4.
    /// </summary>
    private static string F1(double x) => x.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
    // ---------------- Разовые действия ----------------

    /// <summary>Команда калибровки.</summary>
    public static byte[] CalibrateCommand() => new byte[] { (byte)'c', (byte)'l', (byte)'b' };

    /// <summary>Команда включения «бокового наклона».</summary>
    public static byte[] BrakeActivateCommand() => new byte[] { 0x14, 0x2F, 0x6A };

    /// <summary>
    /// Checks run in order, and the first failure sets why: not connected, link lost, no live
    /// telemetry, then speed over MaxSpeedForWrite. The speed message shows the absolute value, so
    /// -4.27 appears as 4,3 with the localized unit; why is empty on success.
    /// </summary>
    public static bool CanWrite(bool connected, bool linkLost, SvState s, out string why)
    {
        if (!connected) { why = L.T("wparam.canwrite.off"); return false; }
        if (linkLost) { why = L.T("wparam.canwrite.linklost"); return false; }
        if (s == null || !s.HasLive) { why = L.T("wparam.canwrite.notelemetry"); return false; }
        if (Math.Abs(s.SpeedKmh) > MaxSpeedForWrite)
        {
            why = L.F("wparam.canwrite.moving", $"{F1(Math.Abs(s.SpeedKmh))} {L.T("unit.kmh")}");
            return false;
        }
        why = ""; return true;
    }
}
