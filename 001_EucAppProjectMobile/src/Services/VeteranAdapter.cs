/*
 * Connects the Veteran decoder to the wheel adapter interface. The adapter scores a Bluetooth
 * device by its advertised service and name, then hands each incoming packet to one VeteranDecoder
 * and exposes that decoder's recognition, state, clock and statistics. It sends no probe,
 * recognition or periodic commands and offers no parameters, so each settings member returns empty
 * or null.
 */
using EucAppProject.Shared.Protocols;

namespace EucAppProject.Mobile.Services.Protocols;

/// <summary>
/// Veteran / LeaperKim на FFE0/FFE1: колесо само шлёт кадры <c>DC 5A 5C</c>, разбор в
/// <see cref="VeteranDecoder"/>. Записи настроек у этого протокола нет: параметры только читаются.
/// </summary>
public sealed class VeteranAdapter : IWheelAdapter
{
    public const string ServiceFfe0 = "0000ffe0-0000-1000-8000-00805f9b34fb";
    public const string CharFfe1 = "0000ffe1-0000-1000-8000-00805f9b34fb";

    public VeteranDecoder Veteran { get; } = new VeteranDecoder();

    public string Id => "veteran";
    public string Title => "Veteran / LeaperKim";
    public WheelProtocolKind Kind => WheelProtocolKind.Veteran;
    public bool Verified => true;

    private static readonly string[] Names = { "Sherman", "Abrams", "Patton", "Lynx", "Oryx", "LK", "Veteran", "Nosfet" };

    public int Hint(string bleName, IReadOnlyCollection<string> serviceUuids)
    {
        // Without the FFE0 service the score is 0; with it, a trimmed name starting with a known
        // prefix (case-insensitive) scores 2, any other name 1. For example, "  lynx 01" with FFE0
        // scores 2.
        if (!serviceUuids.Any(u => string.Equals(u, ServiceFfe0, StringComparison.OrdinalIgnoreCase))) return 0;
        // A null name becomes empty, matches no prefix and so scores 1.
        var n = (bleName ?? "").Trim();
        return Names.Any(x => n.StartsWith(x, StringComparison.OrdinalIgnoreCase)) ? 2 : 1;
    }

    /// <summary>Колесо шлёт кадры само — спрашивать нечего.</summary>
    public IReadOnlyList<WheelCommand> Probe { get; } = Array.Empty<WheelCommand>();
    /// <summary>
    /// Decoding and state live only in the decoder; Push, Reset and Clock pass straight to it, so
    /// they all act on the same instance.
    /// </summary>
    public bool Recognized => Veteran.Recognized;
    public int Push(byte[] data) => Veteran.Push(data);
    public SvState State => Veteran.State;
    public Func<DateTime> Clock { set => Veteran.Clock = value; }
    public void Reset() => Veteran.Reset();
    public WheelLinkNeeds LinkNeeds => WheelLinkNeeds.Default;
    public IReadOnlyList<WheelCommand> OnRecognized() => Array.Empty<WheelCommand>();
    /// <summary>A fragment of the old link would jam the new frames.</summary>
    public void OnLinkResumed() => Veteran.ClearAssembly();
    public IReadOnlyList<WheelCommand> Periodic(DateTime nowUtc) => Array.Empty<WheelCommand>();
    public string? TakeNote() => null;

    public string WriteChar => CharFfe1;
    public IReadOnlyList<string> Groups => Array.Empty<string>();
    public IReadOnlyList<WheelParam> Params => Array.Empty<WheelParam>();
    public int? Read(WheelParam p) => null;
    public IReadOnlyList<byte[]> Command(WheelParam p, int value) => Array.Empty<byte[]>();
    public string? Blocked(WheelParam p) => null;
    public void ForgetSent(WheelParam p, int? before) { }

    public string Describe()
    {
        var s = L.T("svad.desc.proto") + Title;
        // An empty model name or version text is skipped. A raw version of 4102 with model code 4
        // gives "…, Patton v004.1.02".
        if (Veteran.ModelName.Length > 0) s += ", " + Veteran.ModelName;
        if (Veteran.VersionText.Length > 0) s += " v" + Veteran.VersionText;
        return s;
    }

    public string? Stats() => Veteran.Stats();
}
