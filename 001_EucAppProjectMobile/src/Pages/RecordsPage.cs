/*
 * Builds a scrollable page of eight gold cards, one per leaderboard key. The constructor turns
 * each key into a row whose title and subtitle come from RecordsView.Items, and whose tap passes
 * that same key to OpenAsync. OpenAsync maps the key to the page it opens and hands it the
 * ApiClient the page was given. A key must therefore exist both in RecordsView.Items and in
 * OpenAsync's switch.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;
// Hub “Рекорды”: золотые кнопки лидербордов —
// очки захвата, где чья земля, кланы, драг, навык езды, рекордные поездки, охота
// на лис, артефакты. Заголовки и подзаголовки берутся из RecordsView.
public sealed class RecordsPage : ContentPage
{
    static readonly Color Gold = Color.FromArgb("#F5B82E");
    /// <summary>
    /// Kept because board pages are created later, on tap, and each one receives this same client.
    /// </summary>
    private readonly ApiClient _api;

    public RecordsPage(ApiClient api)
    {
        _api = api;
        // The Shell bar is hidden; Ui.BackHeader in grid row 0 serves as this page's header.
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();
        var col = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(16, 6, 16, 24) };
        // Order of these calls is the on-screen order; Title and Sub run here, so a bad key fails
        // while the page is constructed.
        col.Add(Card(new Ui.Row("trophy", Gold, Title("points"), Sub("points"), () => OpenAsync("points"), null, "рекорды: очки захвата")));
        col.Add(Card(new Ui.Row("flag", Gold, Title("land"), Sub("land"), () => OpenAsync("land"), null, "рекорды: где чья земля")));
        col.Add(Card(new Ui.Row("people", Gold, Title("clans"), Sub("clans"), () => OpenAsync("clans"), null, "рекорды: кланы")));
        col.Add(Card(new Ui.Row("stopwatch", Gold, Title("drag"), Sub("drag"), () => OpenAsync("drag"), null, "рекорды: драг")));
        col.Add(Card(new Ui.Row("pulse", Gold, Title("skill"), Sub("skill"), () => OpenAsync("skill"), null, "рекорды: навык езды")));
        col.Add(Card(new Ui.Row("wheel", Gold, Title("rides"), Sub("rides"), () => OpenAsync("rides"), null, "рекорды: поездки")));
        col.Add(Card(new Ui.Row("target", Gold, Title("fox"), Sub("fox"), () => OpenAsync("fox"), null, "рекорды: охота на лис")));
        col.Add(Card(new Ui.Row("gem", Gold, Title("artifacts"), Sub("artifacts"), () => OpenAsync("artifacts"), null, "рекорды: артефакты")));
        var grid = new Grid();
        // The header row is sized to its content and the Star row takes the rest of the height, so
        // only the cards scroll.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        grid.Add(Ui.BackHeader(this, RecordsView.Title, PresetHint.Button(this, RecordsView.Title, RecordsView.Hint)), 0, 0);
        grid.Add(new ScrollView { Content = col }, 0, 1);
        Content = grid;
    }

    // Карточка-обёртка для строки.
    static View Card(View row) => Ui.Card(row);

    /// <summary>
    /// First throws InvalidOperationException when no item has the key; it does not return null.
    /// </summary>
    static string Title(string key) => RecordsView.Items.First(i => i.Key == key).Title;
    static string Sub(string key) => RecordsView.Items.First(i => i.Key == key).Sub;

    /// <summary>
    /// An unknown key yields a completed task, so the tap does nothing; "fox" goes through
    /// Nav.OpenLeaderboard, not a direct push.
    /// </summary>
    Task OpenAsync(string key) => key switch
    {
        "points" => Nav.Push(Navigation, new CapturePointsPage(_api)),
        "land" => Nav.Push(Navigation, new CapturePlayersPage(_api)),
        "drag" => Nav.Push(Navigation, new DragBoardPage(_api)),
        "skill" => Nav.Push(Navigation, new SkillBoardPage(_api)),
        "rides" => Nav.Push(Navigation, new WheelRideBoardPage(_api)),
        "fox" => Nav.OpenLeaderboard(Navigation, _api),
        "artifacts" => Nav.Push(Navigation, new ArtifactsBoardPage(_api)),
        "clans" => Nav.Push(Navigation, new ClansListPage(_api, true)),
        _ => Task.CompletedTask
    };
}
