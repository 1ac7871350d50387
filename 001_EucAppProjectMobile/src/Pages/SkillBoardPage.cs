/*
 * Shows a skill leaderboard in one of three scopes and fetches it from the server each time the
 * page appears. The constructor builds a fixed header and a scrolling body. LoadAsync marks the
 * page as loading, asks ApiClient for the board of the current scope, and stores either the data
 * or an error text. Render then discards the body and rebuilds it from _scope, _loading, _error
 * and _data, so every state change goes through Render. Tapping a scope chip sets _scope and
 * starts a new load.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using System.Text.Json;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Таблица лидеров по навыку: Россия / область / округ, строки приходят с сервера.
/// Кэша нет: таблица живая, показывать вчерашнюю нельзя.
/// </summary>
public sealed class SkillBoardPage : ContentPage
{
    /// <summary>
    /// These are the server keys for the scopes. _scope indexes both this array and Titles, so the
    /// two must keep the same order and length.
    /// </summary>
    private static readonly string[] Scopes = { "ru", "region", "district" };
    /// <summary>
    /// This is built anew on each read, so the chip captions always come from the current localized
    /// strings.
    /// </summary>
    private static string[] Titles => new[]
    {
        L.T("skill.board.russia"), L.T("skill.board.region"), L.T("skill.board.district")
    };
    private readonly ApiClient _api;
    private readonly VerticalStackLayout _body = new()
    {
        Spacing = 10,
        Padding = new Thickness(16, 4, 16, 24)
    };
    private int _scope;
    /// <summary>
    /// Counts load requests. Each load keeps its own number and drops its answer if a newer load
    /// has started in the meantime.
    /// </summary>
    private int _req;
    private SkillBoard? _data;
    private string? _error;
    private bool _loading;

    public SkillBoardPage(ApiClient api, int scope = 0)
    {
        _api = api;
        // An out-of-range scope is clamped rather than rejected: 5 becomes 2 and -1 becomes 0.
        _scope = Math.Clamp(scope, 0, Scopes.Length - 1);
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.Add(Ui.BackHeader(this, L.T("skill.board.title")), 0, 0);
        root.Add(new ScrollView { Content = _body }, 0, 1);
        Content = root;
    }
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        AppLog.Mark("NAV", "навык: открыта таблица");
        // Reloads every time the page appears, including on return from a profile page, because
        // the board is never cached.
        await LoadAsync();
    }
    private async Task LoadAsync()
    {
        // Two quick chip taps give numbers 1 and 2; when the first answer arrives _req is already
        // 2, so that answer is ignored.
        var my = ++_req;
        _loading = true;
        _error = null;
        // Rendering before the await makes the loading text replace any old rows or error at once.
        Render();
        try
        {
            var r = await _api.GetSkillBoardAsync(Scopes[_scope]);
            if (my != _req) return; // следом уже пришёл другой заход
            if (r.Ok)
            {
                _data = r.Value;
                _error = null;
            }
            else
            {
                _data = null;
                // A missing network takes priority over the status code. A 5xx status gets a
                // generic unavailable text, and any other failure shows the server's own error
                // string.
                _error = r.NoNetwork ? L.T("drag.net_off")
                    : r.Status >= 500 ? L.T("skill.board.unavailable") : r.Error;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("SKILL", $"таблица: {ex.GetType().Name}");
            _error = L.T("skill.board.load_failed");
        }
        _loading = false;
        Render();
    }
    private void Render()
    {
        _body.Children.Clear();
        // ПЕРЕКЛЮЧАТЕЛЬ охватов (рус/обл/окр): тап перегружает таблицу в другом охвате.
        _body.Children.Add(SkillUi.Chips(Titles, _scope,
            i => { _scope = i; _ = LoadAsync(); }));
        // The chips are added before every early return, so the user can switch scope while
        // loading or after an error.
        if (_loading)
        {
            _body.Children.Add(SkillUi.Text(L.T("common.loading"), 14, Ui.Muted, false));
            return;
        }
        if (_error is not null)
        {
            _body.Children.Add(SkillUi.Text(_error, 14, Ui.Amber, false));
            return;
        }
        var d = _data;
        // Null data with no error and no load in progress only occurs before the first answer, so
        // only the chips are shown then.
        if (d is null) return;
        if (d.NoHome)
        {
            _body.Children.Add(SkillUi.Text(L.T("skill.board.need_home"), 14, Ui.Body, false));
            return;
        }
        // ОХВАТ, в котором находится читатель.
        if (!string.IsNullOrEmpty(d.Place))
            _body.Children.Add(SkillUi.Text(d.Place, 16, Ui.Ink, true));
        if (d.Whole)
            _body.Children.Add(SkillUi.Text(L.T("skill.board.whole"), 13, Ui.Muted, false));
        // A hidden board shows just the place and note lines above it, with no rows, total or
        // footer.
        if (d.Hidden)
        {
            _body.Children.Add(SkillUi.Text(L.F("skill.board.hidden", 5), 14, Ui.Body, false));
            return;
        }
        if (d.Rows.Count == 0)
            _body.Children.Add(SkillUi.Text(L.T("skill.board.none"), 14, Ui.Body, false));
        int prev = 0;
        // Rows follow server order. Starting prev at 0 means no marker is drawn before the first
        // row. Places 1, 2, 3 and then 17 produce a "…" between 3 and 17.
        foreach (var row in d.Rows)
        {
            // ПРОПУСК мест между строками: «…».
            if (row.Place > prev + 1 && prev > 0)
                _body.Children.Add(new Label
                {
                    Text = "…",
                    TextColor = Ui.Muted,
                    FontSize = 16,
                    HorizontalTextAlignment = TextAlignment.Center
                });
            // prev is updated after the gap check, so the next row is compared with this row's
            // place.
            prev = row.Place;
            // The place sits in a fixed 40-unit column, the name and level fill the stretching
            // middle, and the points are sized to their content on the right.
            var line = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(40),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 10,
                Padding = new Thickness(12, 10)
            };
            // Place and points use the invariant culture, so the digits never pick up locale
            // formatting.
            line.Add(new Label
            {
                Text = row.Place.ToString(System.Globalization.CultureInfo.InvariantCulture),
                TextColor = row.Me ? Ui.AccentText : Ui.Muted,
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            }, 0, 0);
            var who = new VerticalStackLayout { Spacing = 2 };
            who.Children.Add(new Label
            {
                // СЕБЯ подписываем «Вы» (остальных — по имени).
                Text = row.Me ? L.T("skill.board.you") : row.Name,
                TextColor = Ui.Ink,
                FontSize = 15,
                FontAttributes = row.Me ? FontAttributes.Bold : FontAttributes.None,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            });
            // Shows the level name, followed by the wheel only when the wheel is non-empty.
            who.Children.Add(new Label
            {
                // ПОДПИСЬ — ступень и колесо.
                Text = SkillRules.LevelName(row.Level, L.Book)
                       + (row.Wheel.Length > 0 ? " · " + row.Wheel : ""),
                TextColor = Ui.Muted,
                FontSize = 12,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            });
            line.Add(who, 1, 0);
            line.Add(new Label
            {
                Text = row.Points.ToString(System.Globalization.CultureInfo.InvariantCulture),
                TextColor = row.Me ? Ui.Accent : Ui.Ink,
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            }, 2, 0);
            // The reader's own row gets the active surface and an accent border. Passing null
            // leaves other rows with the card defaults.
            var card = Ui.Card(line, row.Me ? Ui.SurfaceActive : null,
                row.Me ? Ui.Accent : null, 14,
                new Thickness(0));
            // ЧУЖОЙ ПРОФИЛЬ — по id строки.
            if (row.UserId is Guid uid)
                Ui.Tap(card, () => Nav.Push(Navigation,
                    new PublicProfilePage(_api, uid), true), "строка навыка");
            // Screen readers get a full sentence for each row. The reader's own row leaves out the
            // name, matching the "you" label.
            SemanticProperties.SetDescription(card, row.Me
                ? L.F("skill.board.row_me", row.Place, row.Points,
                    SkillRules.LevelName(row.Level, L.Book))
                : L.F("skill.board.row", row.Place, row.Name, row.Points,
                    SkillRules.LevelName(row.Level, L.Book)));
            _body.Children.Add(card);
        }
        // ВСЕГО участников в таблице.
        if (d.Total > 0)
            _body.Children.Add(SkillUi.Text(
                L.N("skill.board.total.n", d.Total), 12, Ui.Muted, false));
        // The footer ends every render that reaches the rows, including an empty board.
        _body.Children.Add(SkillUi.Text(L.T("skill.board.footer"), 12, Ui.Muted, false));
    }
}
