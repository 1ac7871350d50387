/*
 * Lets the user add a manual garage record for the wheel at one address by picking a kind card, a
 * date, an optional odometer and an optional note. The constructor builds one tappable card per
 * manual kind, highlights the current kind through Pick, and prefills the odometer from a reading
 * already in meters. SaveAsync validates the typed odometer, converts it back to meters and passes
 * the record to the session's garage. It closes the page only when AddRecord returns true.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using System.Globalization;
using View = Microsoft.Maui.Controls.View;
namespace EucAppProject.Mobile.Pages;

/// <summary>Запись Гаража руками: вид записи, дата, одометр, заметка.</summary>
public sealed class GarageRecordPage : ContentPage
{
    readonly WheelSession _s;
    readonly string _addr;
    /// <summary>
    /// Initial selection, which the constructor highlights through Pick once every card exists.
    /// </summary>
    string _kind = "tire";
    readonly List<(string Kind, Border Card)> _kinds = new();
    readonly DatePicker _date;
    readonly Entry _odo, _note;

    public GarageRecordPage(WheelSession s, string address, long? odoM)
    {
        _s = s;
        _addr = address;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        _date = new DatePicker { MaximumDate = DateTime.Today, Date = DateTime.Today,
            TextColor = Ui.Body };
        _odo = new Entry
        {
            Keyboard = Keyboard.Numeric,
            Placeholder = L.T(L.Units == UnitSystem.Imperial ? "garage.record.odo_hint_mi" : "garage.record.odo_hint"),
            TextColor = Ui.Body, PlaceholderColor = Ui.Muted, // белый-на-белом видит только разработчик
        };
        _note = new Entry
        {
            Placeholder = L.T("garage.record.note_hint"), MaxLength = 200,
            TextColor = Ui.Body, PlaceholderColor = Ui.Muted,
        };
        // odoM is in meters. Dividing by 1000 and converting to user units gives a whole number
        // written without culture separators. Missing or zero readings leave the field empty.
        if (odoM is { } m && m > 0) // подхватываем одометр вейпорта: уже прочитан — не заставляем вводить
            _odo.Text = Math.Round(UnitsRule.ToUser(UnitKind.DistMi, m / 1000.0, L.Units))
                .ToString(CultureInfo.InvariantCulture);

        var body = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(16, 4, 16, 24) };

        foreach (var kind in GarageKinds.Manual)
        {
            var inner = new VerticalStackLayout { Spacing = 2,
                Children = { new Label { Text = GarageKinds.Title(kind), TextColor = Ui.Ink,
                        FontSize = 16 },
                    new Label { Text = GarageKinds.Hint(kind), TextColor = Ui.Muted, FontSize = 12 } } };
            var card = Ui.Card(inner, pad: new Thickness(14, 10), radius: 14);
            // The lambda captures this per-card copy, so each card selects its own kind.
            var k = kind;
            Ui.Tap(card, () => { Pick(k); return Task.CompletedTask; }, "гараж: вид записи");
            _kinds.Add((kind, card));
            body.Children.Add(card);
        }

        body.Children.Add(Ui.GroupTitle(L.T("garage.record.when")));
        body.Children.Add(Ui.Card(_date, pad: new Thickness(14, 4)));
        body.Children.Add(Ui.Card(_odo, pad: new Thickness(14, 0)));
        body.Children.Add(Ui.Card(_note, pad: new Thickness(14, 0)));

        var save = new Button
        {
            Text = L.T("garage.record.save"),
            BackgroundColor = Ui.AccentDeep, TextColor = Ui.AccentText,
            FontAttributes = FontAttributes.Bold, CornerRadius = 14,
            HeightRequest = 50, Margin = new Thickness(0, 8, 0, 0)
        };
        save.Clicked += async (_, _) => await SaveAsync();
        body.Children.Add(save);

        // Runs after every card is in _kinds so the default card gets its highlight. If no manual
        // kind matches, no card is highlighted but _kind keeps its value.
        Pick(_kind);

        Grid root = new()
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        };
        root.Add(Ui.BackHeader(this, L.T("garage.record.title")), 0, 0);
        root.Add(new ScrollView { Content = body }, 0, 1);
        Content = root;
    }

    void Pick(string kind)
    {
        _kind = kind;
        foreach (var (k, card) in _kinds)
        {
            // The chosen card gets an accent border two units thick. Every other card gets the
            // plain edge colour at thickness one.
            card.Stroke = new SolidColorBrush(k == kind ? Ui.Accent : Ui.Edge);
            card.StrokeThickness = k == kind ? 2 : 1;
        }
    }

    async Task SaveAsync()
    {
        try
        {
            // одометр: вводят в ед.пользователя, в базе метры; пусто — запись без него
            long? odo = null;
            // Space and non-breaking space are removed, so "12 345" is read as 12345.
            var raw = (_odo.Text ?? "").Trim().Replace(" ", "").Replace("\u00A0", "");
            if (raw.Length > 0)
            {
                // A comma is read as a decimal point, so "12,5" means 12.5. Non-numbers, negatives
                // and values above 1,000,000 after conversion are rejected.
                if (!double.TryParse(raw.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var u) || u < 0
                    || UnitsRule.FromUser(UnitKind.DistMi, u, L.Units) > 1_000_000)
                {
                    await DisplayAlert(L.T("garage.record.odo_title"),
                        L.T(L.Units == UnitSystem.Imperial ? "garage.record.odo_bad_mi" : "garage.record.odo_bad"),
                        L.T("common.got_it"));
                    // The page stays open so the user can correct the value.
                    return;
                }
                // The converted value times 1000, rounded to whole meters, becomes the stored
                // odometer.
                odo = (long)Math.Round(UnitsRule.FromUser(UnitKind.DistMi, u, L.Units) * 1000.0);
            }
            // Takes the picked day, or today if the picker has no date, and combines it with the
            // current local time.
            var at = GarageText.RecordWhenUtc((_date.Date ?? DateTime.Today).Date, DateTime.Now);
            // A false result leaves the page open and shows a "record gone" alert instead of
            // navigating back.
            if (_s.Garage.AddRecord(_addr, _kind, at, odo, _note.Text))
            {
                AppLog.Info("UI", "гараж: ручная запись (" + _kind + ")");
                await Navigation.PopAsync();
            }
            else
                await DisplayAlert(L.T("garage.passport.record"), L.T("garage.record.gone"),
                    L.T("common.got_it"));
        }
        catch (Exception ex) { AppLog.Warn("UI", "гараж: запись не сохранена: " + ex.GetType().Name); }
    }
}
