namespace EucAppProject.Mobile.Services;

/// <summary>Какой буфер состояния хранит байт параметра.</summary>
public enum WheelParamFrame { Settings, Modes }

/// <summary>Как параметр показывается и редактируется.</summary>
public enum WheelParamKind { Number, Percent, Toggle, Bool, Mode, ReadOnly, Action }

/// <summary>
/// Один параметр колеса: где его байт в кадре, команда записи, диапазон и подписи.
/// </summary>
public sealed class WheelParam
{
    public WheelParam(string Id, string Title, string Cmd, WheelParamFrame Frame, int Offset, WheelParamKind Kind,
        int Min, int Max, string Unit, string Group, string Note = "",
        bool HasEcho = true, int CmdOffset = 0, int EchoOffset = 0, int Step = 1, string[]? Options = null,
        bool Documented = true, bool Writable = true, bool Confirmed = true,
        bool Identified = false, bool Verified = false, bool DefaultShown = true,
        bool requestable = true, bool isAction = false, string[]? options = null)
    {
        this.Id = Id; this.Title = Title; this.Cmd = Cmd ?? ""; this.Frame = Frame; this.Offset = Offset;
        this.Kind = isAction ? WheelParamKind.Action : Kind;
        this.Min = Min; this.Max = Max; this.Unit = Unit ?? ""; this.Group = Group; this.Note = Note ?? "";
        // A value the wheel never reports back has no echo to confirm a write.
        this.HasEcho = HasEcho && requestable;
        this.CmdOffset = CmdOffset; this.EchoOffset = EchoOffset; this.Step = Step;
        this.Options = Options ?? options;
        this.Documented = Documented;
        // Read-only values are shown, never written.
        this.Writable = Writable && this.Kind != WheelParamKind.ReadOnly;
        this.Confirmed = Confirmed; this.Identified = Identified; this.Verified = Verified; this.DefaultShown = DefaultShown;
    }

    public string Id { get; }
    public string Title { get; }
    /// <summary>Two command characters (SV168); empty when the adapter builds its own frame.</summary>
    public string Cmd { get; }
    public WheelParamFrame Frame { get; }
    /// <summary>Byte offset in the frame; negative when there is no readable byte.</summary>
    public int Offset { get; }
    public WheelParamKind Kind { get; }
    public int Min { get; }
    public int Max { get; }
    public string Unit { get; }
    public string Group { get; }
    public string Note { get; }
    /// <summary>The wheel echoes the written value back, so a write can be confirmed.</summary>
    public bool HasEcho { get; }
    public int CmdOffset { get; }
    public int EchoOffset { get; }
    public int Step { get; }
    /// <summary>Named values Min..Max in order, or null.</summary>
    public string[]? Options { get; }
    public bool Documented { get; }
    public bool Writable { get; }
    public bool Confirmed { get; }
    public bool Identified { get; }
    public bool Verified { get; }
    public bool DefaultShown { get; }

    public bool IsAction => Kind == WheelParamKind.Action;

    /// <summary>The wheel echoes the value on another scale than it is written, so a read does not equal the value set.</summary>
    public bool EchoDiffers => CmdOffset != EchoOffset;

    /// <summary>The option's name for a value, or null when the value has none.</summary>
    public string? OptionTitle(int value)
    {
        if (Options == null) return null;
        int i = value - Min;
        return i >= 0 && i < Options.Length ? Options[i] : null;
    }

    public override string ToString() => Id;
}
