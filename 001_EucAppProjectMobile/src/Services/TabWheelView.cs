namespace EucAppProject.Mobile.Services;

/// <summary>
/// The 'Моноколесо' tab's view of the wheel: toggle, displayed name, model, status pill and note.
/// <para>
/// <c>Online</c>, <c>Waiting</c> and <c>Off</c> are derived from the user's wish and the measured
/// link; the name comes from the connected, the wished-for or the last known name.
/// </para>
/// </summary>
public sealed record TabWheelView(
    TabWheelKind Kind,
    bool Toggle,
    string Name,
    string Model,
    string Pill,
    string Note)
{
    /// <summary>'нет колеса' — no wheel is named at all.</summary>
    public static string NoWheel => L.T("tabview.wheel.none");

    /// <summary>'онлайн'.</summary>
    public static string PillOnline => L.T("tabview.wheel.pill.online");
    /// <summary>'готовлюсь'.</summary>
    public static string PillWaiting => L.T("tabview.wheel.pill.waiting");
    /// <summary>'выкл'.</summary>
    public static string PillOff => L.T("tabview.wheel.pill.off");

    /// <summary>Note under a connected wheel.</summary>
    public static string NoteOnline => L.T("tabview.wheel.note.online");
    /// <summary>Note under a named but unreachable wheel.</summary>
    public static string NoteOff => L.T("tabview.wheel.note.off");
    /// <summary>Note when nothing is named at all.</summary>
    public static string NoteNoWheel => L.T("tabview.wheel.note.nowheel");
    /// <summary>No cell count is known for this model.</summary>
    public static string NoteCellsUnknown => L.T("tabview.wheel.note.cells");
    /// <summary>The unknown cell count note naming the model, when the model is named.</summary>
    public static string NoteCellsUnknownFor(string model) =>
        WheelCells.ModelNamed(model)
            ? L.F("tabview.wheel.note.cells_model", model.Trim())
            : NoteCellsUnknown;
    /// <summary>Fallback note while pairing.</summary>
    public static string WaitingNoteFallback => L.T("tabview.wheel.note.waiting");

    /// <summary>
    /// Builds the tab view.
    /// <list type="bullet">
    /// <item><description>
    /// Online (connected and the link not lost) wins over pairing and even over a wish still said,
    /// named by the connected device, then the wished-for one, then the last known one.
    /// </description></item>
    /// <item><description>
    /// A wish with no link is 'готовлюсь', named by the wished-for wheel or the last known one.
    /// </description></item>
    /// <item><description>
    /// No wish and no link is 'выкл' over <c>lastKnown</c>, or 'нет колеса'.
    /// </description></item>
    /// </list>
    /// The model is only filled in while online.
    /// </summary>
    public static TabWheelView From(bool connected, bool wish, bool linkLost,
        string? connectedName, string? wishName, string? lastKnown, string? model)
    {
        // WheelWishRule decides the toggle from the wish alone, so the switch can read on while
        // the wheel is still only waiting or off.
        bool toggle = WheelWishRule.Toggle(wish);
        // A lost link outranks a connected flag: the wheel then falls through to 'готовлюсь' or
        // 'выкл' even though a connection object still exists.
        if (connected && !linkLost)
        {
            // The name falls back through four sources so an online wheel never shows a blank
            // title.
            var name = Nn(connectedName) ?? Nn(wishName) ?? Nn(lastKnown) ?? L.T("tabview.wheel.fallback");
            return new TabWheelView(TabWheelKind.Online, toggle, name,
                Nn(model) ?? "", PillOnline, NoteOnline);
        }
        // Reached only when not online, so a wish here means pairing is still under way; the model
        // is left empty because it is known only while online.
        if (wish)
        {
            return new TabWheelView(TabWheelKind.Waiting, toggle,
                Nn(wishName) ?? Nn(lastKnown) ?? NoWheel, "", PillWaiting, WaitingNoteFallback);
        }
        // With no wish and no link, the note tells apart a remembered wheel from none at all.
        var shown = Nn(lastKnown);
        return new TabWheelView(TabWheelKind.Off, toggle, shown ?? NoWheel, "", PillOff,
            shown is null ? NoteNoWheel : NoteOff);
    }

    // ─── values ───────────────────────────────────────────────────────────────

    /// <summary>
    /// 'Заряд на колесе', the battery percentage with a space before the percent sign.
    /// A missing value renders as '—'.
    /// </summary>
    public static string Charge(double percent)
    {
        // A negative percent stands for an unknown charge and shows as '—'; values above 100 are
        // clamped, so 104.6 shows '100 %'.
        if (double.IsNaN(percent) || percent < 0) return "—";
        // Rounding follows Math.Round's default to-even rule, so 42.5 gives '42 %'.
        double p = Math.Round(Math.Clamp(percent, 0, 100));
        return p.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " %";
    }

    /// <summary>'Температура колеса' in whole degrees Celsius, '47 °C'.</summary>
    public static string Temp(double celsius)
    {
        // Only NaN marks a missing temperature; negative readings are real and pass through, so
        // -3.4 gives '-3 °C'.
        if (double.IsNaN(celsius)) return "—";
        return Math.Round(celsius).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
               + " °C";
    }

    /// <summary>
    /// Odometer, total traveled distance, rounded to whole kilometres, digits grouped by three with
    /// a space: 3 062 850 m gives '3 063'. A negative value is '—'.
    /// </summary>
    public static string Odo(long meters)
    {
        // Negative is the missing-value sentinel; zero is a real reading and shows 0 km.
        if (meters < 0) return "—";
        // Rounds to the nearest kilometre: 3 062 850 m is 3062.85 km, giving 3063.
        long km = (long)Math.Round(meters / 1000.0);
        // A custom format so grouping uses a plain space whatever the device culture.
        var nf = new System.Globalization.NumberFormatInfo
        {
            NumberGroupSeparator = " ",
            NumberGroupSizes = new[] { 3 }
        };
        return L.F("tabview.wheel.odo.km", km.ToString("#,0", nf));
    }

    /// <summary>Trimmed text, or null when blank.</summary>
    internal static string? Nn(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
