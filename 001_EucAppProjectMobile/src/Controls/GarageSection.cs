using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Controls;

/// <summary>
/// Гараж — колёса, которые приложение уже видело: у каждого сводка здоровья лампочками,
/// тревоги под строкой и переход в паспорт колеса; последней строкой — добавить колесо.
/// У <see cref="GarageStore"/> своё хранилище; итоги поездок читаются с диска в фоне.
/// </summary>
public sealed class GarageSection : VerticalStackLayout
{
    private readonly WheelSession _s;
    private readonly Func<INavigation> _nav;
    /// <summary>
    /// Both flags are volatile because the background task clears them while the main thread sets
    /// them.
    /// </summary>
    private volatile bool _loading, _again;    // чтобы загрузки итогов не перекрывались
    private List<RideSummary> _sums = new();    // итоги поездок для пробега и здоровья колёс
    private bool _hooked;

    public GarageSection(WheelSession s, Func<INavigation> nav)
    {
        _s = s; _nav = nav;
        Spacing = 8;
    }

    public void Attach()
    {
        // _hooked keeps repeated Attach calls from subscribing twice, which would rebuild the list
        // twice per change.
        if (!_hooked) { _s.Garage.Changed += OnChanged; _s.RidesChanged += OnRides; _hooked = true; }
        Rebuild();
        Reload();
    }

    public void Detach()
    {
        if (_hooked) { _s.Garage.Changed -= OnChanged; _s.RidesChanged -= OnRides; _hooked = false; }
    }

    /// <summary>
    /// Garage events may come from other threads; UI children are only touched on the main thread.
    /// </summary>
    private void OnChanged() => MainThread.BeginInvokeOnMainThread(Rebuild);

    // Поездки поменялись — итоги перечитываются, иначе карточки показывали бы старые цифры.
    private void OnRides() => MainThread.BeginInvokeOnMainThread(Reload);

    /// <summary>Свежие итоги поездок с диска — в фоне; запрос, пришедший во время чтения, повторяется после него.</summary>
    public void Reload()
    {
        // _again is set before the busy check, so a request arriving during a load is remembered
        // and replayed in finally.
        _again = true;
        if (_loading) return; _loading = true; _again = false;
        Task.Run(() =>
        {
            try
            {
                string[] files = _s.Log.Files();
                // While recording, the file with the newest write time is dropped, e.g. 5 files
                // become the 4 oldest.
                if (_s.Log.IsRecording && files.Length > 0)   // последний, ещё пишущийся файл не трогаем
                    files = files.OrderBy(f => File.GetLastWriteTimeUtc(f)).Take(files.Length - 1).ToArray();
                var sums = RideLibrary.LoadReady(files);
                // The summaries list is replaced whole on the main thread, never mutated, so
                // Rebuild always sees a complete list.
                MainThread.BeginInvokeOnMainThread(() => { _sums = sums; Rebuild(); });
            }
            catch (Exception ex) { AppLog.Warn("UI", "гараж: итоги поездок не прочитаны: " + ex.GetType().Name); }
            finally { _loading = false; if (_again) MainThread.BeginInvokeOnMainThread(Reload); }
        });
    }

    public void Rebuild()
    {
        try
        {
            // The whole list is rebuilt from scratch on every change, so no stale row or alarm
            // survives.
            Children.Clear();
            var wheels = _s.Garage.All();
            Children.Add(Ui.GroupTitle(wheels.Count > 0 ? L.F("control.garage.title_n", GarageText.Count(wheels.Count)) : L.T("control.garage.title")));
            var now = DateTime.UtcNow;
            // Without a connection the address is empty, and the length check below keeps an empty
            // address from matching any wheel.
            var current = _s.IsConnected ? (_s.ConnectedAddress ?? "") : "";
            var rows = new List<View>();
            // Taken once, so every row and every alarm's page uses the same summaries even if a
            // reload swaps _sums mid-build.
            var sums = _sums;
            foreach (var w in wheels)
            {
                bool isNow = current.Length > 0 && string.Equals(current, w.Address, StringComparison.OrdinalIgnoreCase);
                var st = GarageMatch.Stats(w, _sums, wheels, now);
                // Пока колесо подключено и отдаёт одометр — живое показание, иначе сохранённое.
                long? odo = st.LastOdoM;
                // A live odometer of 0 is treated as no reading, and the stored value is kept.
                if (isNow && _s.State.HasOdometer && _s.State.TotalMeters > 0) odo = _s.State.TotalMeters;
                var k = _s.Store.Find(w.Address);
                string title = w.TitleOr(GarageText.KnownTitle(k?.Nick, k?.Title));
                var color = w.IsSold ? Ui.Muted : isNow ? Ui.Accent : Ui.Sky;
                string addr = w.Address;
                // Лампочки и тревоги — те же, что на странице колеса (GarageHealth),
                // чтобы главная и страница не расходились.
                View? lights = null;
                var challenges = new List<View>();
                // Проданному колесу здоровье здесь не считаем.
                var spoken = title;
                if (!w.IsSold)
                {
                    var cards = GarageHealth.All(w, sums, wheels, now);
                    lights = Lights(cards);
                    spoken = title + ", " + string.Join(", ", cards.Select(c => HealthText.Name(c.Kind) + ": " + HealthText.Short(c.Level)));
                    // Only Warn and worse get an alarm card; a lower level shows only as a light.
                    foreach (var h in cards) if (h.Level >= HealthLevel.Warn)
                    {
                        // Copied into a local so each alarm's callback opens its own health item.
                        var kind = h.Kind;
                        challenges.Add(Alarm(h.Banner, h.Level, HealthText.Name(kind), () => Nav.OpenHealth(_nav(), addr, kind, sums)));
                    }
                }
                var row = new Ui.Row("wheel", color, title,
                    GarageText.WheelSub(w, odo, st.LastRideUtc, isNow, now),
                    () => Nav.OpenGaragePassport(_nav(), addr), lights, "гараж: паспорт колеса");
                if (w.IsSold) row.Title.TextColor = Ui.Muted;
                // Для экранного диктора — название и сводка здоровья одной строкой.
                SemanticProperties.SetDescription(row, spoken);
                rows.Add(row);
                foreach (var c in challenges) rows.Add(c);
            }
            // The add row is always last; with no wheels its subtitle explains the empty garage
            // instead.
            rows.Add(new Ui.Row("plus", Ui.AccentText, GarageText.AddTitle, wheels.Count == 0 ? GarageText.Empty : GarageText.AddSub,
                () => Nav.OpenWheelConnect(_nav()), null, "гараж: добавить колесо"));
            Children.Add(Ui.Rows(rows.ToArray()));
        }
        catch (Exception ex) { AppLog.Warn("UI", "гараж: список не построен: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Цвет лампочки по уровню здоровья: те же суждения, что на странице колеса,
    /// только одной строкой кружочков.
    /// </summary>
    public static Color LevelColor(HealthLevel l) => l switch
    {
        HealthLevel.Bad  => Ui.Red,
        HealthLevel.Warn => Ui.Amber,
        HealthLevel.Ok   => Ui.Ok,
        _ => Ui.Chevron,
    };

    /// <summary>
    /// One 10-point dot per health card in card order, then the chevron; all input passes through
    /// to the row.
    /// </summary>
    private static View Lights(IReadOnlyList<HealthCard> cards)
    {
        var row = new HorizontalStackLayout { Spacing = 7, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
        foreach (var c in cards)
            row.Add(new Ellipse { WidthRequest = 10, HeightRequest = 10, Fill = new SolidColorBrush(LevelColor(c.Level)), VerticalOptions = LayoutOptions.Center });
        // Шеврон — знак, что строка открывается по нажатию.
        row.Add(new LineIcon("chevron", Ui.Chevron, 18, 1.8));
        return row;
    }

    /// <summary>
    /// Предупреждение по пункту здоровья; по нажатию — его страница.
    /// </summary>
    private static View Alarm(string text, HealthLevel l, string what, Func<Task> go)
    {
        var fg = LevelColor(l);
        var card = Ui.Card(new Label { Text = text + "  ›", TextColor = fg, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap, InputTransparent = true },
            l == HealthLevel.Bad ? Ui.DangerTint : Ui.WarnTint, fg.WithAlpha(0.6f), 12, new Thickness(14, 10));
        card.Margin = new Thickness(12, 0, 12, 10);
        SemanticProperties.SetDescription(card, text);
        Ui.Tap(card, go, "гараж: тревога — " + what);
        return card;
    }
}
