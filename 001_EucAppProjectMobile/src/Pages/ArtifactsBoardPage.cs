/*
 * Shows the artifact-points leaderboard in server order, numbers the rows from 1 and highlights
 * the signed-in user's row. Each time the page appears, LoadAsync fetches the leaders and, when a
 * token exists, the current user's id, then rebuilds the rows; the _loading flag keeps a second
 * appearance from starting a parallel load. Each row shows the short nick with points and a strip
 * of owned stones. Tapping the row swaps the strip for the full ten-level row, and tapping the
 * nick opens that user's public profile.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Таблица лидеров по очкам артефактов: у кого сколько очков,
/// с какими камнями, где я сам. Строки идут в том порядке, в каком их отдал сервер.
/// </summary>
public sealed class ArtifactsBoardPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly VerticalStackLayout _rows;
    private readonly Label _status;
    /// <summary>
    /// Set while LoadAsync runs; a call that arrives in the meantime returns at once instead of
    /// rebuilding the rows twice.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// These texts are read on every access, so they follow the current localization.
    /// </summary>
    public static string Title0 => L.T("stone.board.title");
    public static string Intro => L.F("stone.board.intro", UnitText.Meters(100, L.Unit(100.ToString(L.NumCulture), "unit.m")));
    public static string Empty => L.T("stone.board.empty");
    public static string Failed => L.T("stone.board.failed");

    public ArtifactsBoardPage(ApiClient api)
    {
        _api = api;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        _rows = new VerticalStackLayout { Spacing = 0 };
        _status = new Label { TextColor = Ui.Muted, FontSize = 13, Margin = new Thickness(4, 0), LineBreakMode = LineBreakMode.WordWrap };

        var panel = new VerticalStackLayout
        {
            Spacing = 14, Padding = new Thickness(16, 4, 16, 24),
            Children =
            {
                new Label { Text = Intro, TextColor = Ui.Body, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap, Margin = new Thickness(4, 0) },
                _status,
                Ui.Card(_rows, pad: new Thickness(0)),
            }
        };

        var root = new Microsoft.Maui.Controls.Grid();
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.Add(Ui.BackHeader(this, Title0), 0, 0);
        root.Add(new ScrollView { Content = panel }, 0, 1);
        Content = root;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // This is an async void handler, so failures are caught here, and only the exception type
        // name is logged.
        try { await LoadAsync(); }
        catch (Exception ex) { AppLog.Warn("ART", "таблица: " + ex.GetType().Name); }
    }

    /// <summary>Строка в таблице: место, короткое имя и очки.</summary>
    public static string RowTitle(int place, string nick, int points)
        => L.F("stone.board.row", place, ProfileName.Short(nick), L.N("stone.points.n", points));

    private async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            _status.Text = L.T("journal.loading");
            var list = await _api.GetArtifactLeadersAsync();
            // Guid.Empty means there is no user to highlight; it stays that way when there is no
            // token or the profile request fails, and the board still renders.
            var me = Guid.Empty;
            try
            {
                if (_api.State?.HasToken == true)
                {
                    var meResp = await _api.GetMeAsync();
                    me = meResp?.Id ?? Guid.Empty;
                }
            }
            catch { }

            // Rows are cleared before the result is checked, so a failed or empty reload also
            // removes the previous rows.
            _rows.Clear();
            if (list == null) { _status.Text = Failed; AppLog.Info("ART", "таблица: не загрузилась"); return; }
            if (list.Count == 0) { _status.Text = Empty; return; }
            _status.Text = "";
            int place = 0;
            foreach (var p in list)
            {
                place++;
                // A hairline goes before every row except the first, so separators sit only
                // between rows.
                if (place > 1) _rows.Add(new BoxView { HeightRequest = 1, Color = Ui.Hairline, Margin = new Thickness(14, 0, 0, 0) });
                _rows.Add(BuildRow(place, p, p.UserId == me));
            }
            AppLog.Info("ART", "таблица: строк " + list.Count);
        }
        finally { _loading = false; }
    }

    private View BuildRow(int place, ArtifactLeaderDto p, bool mine)
    {
        var nick = new Label
        {
            Text = RowTitle(place, p.Nick, p.Points),
            TextColor = mine ? Ui.AccentText : Ui.Body,
            FontSize = 15, FontAttributes = mine ? FontAttributes.Bold : FontAttributes.None,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        // Rows without a user id get no profile link.
        if (p.UserId != Guid.Empty)
            Ui.Tap(nick, () => Nav.Push(Navigation, new PublicProfilePage(_api, p.UserId)), "профиль из артефактов");

        // Полоса — те камни, что есть; рядом скрыт полный ряд из десяти,
        // от старшего к младшему, где отсутствующие приглушены.
        var strip = new FlexLayout { Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Start };
        foreach (var (lvl, n) in ArtifactRules.Strip(p.Counts))
            strip.Add(Gem(lvl, n, false));
        // Hidden full row: levels run from 10 down to 1, each count taken from Counts[level-1], or
        // 0 if the array is shorter; missing or zero levels are dimmed. With Counts {2,0,1},
        // levels 10 to 4 and level 2 show ×0 dimmed, level 3 shows ×1 and level 1 shows ×2.
        var all = new FlexLayout { Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Start, IsVisible = false };
        // Нажать на строку — все десять, снова — свёрнуто.
        for (int lv = 10; lv >= 1; lv--)
            all.Add(Gem(lv, p.Counts.Length >= lv ? p.Counts[lv - 1] : 0, p.Counts.Length < lv || p.Counts[lv - 1] == 0));

        var root = new VerticalStackLayout { Spacing = 6, Padding = new Thickness(14, 10), BackgroundColor = mine ? Ui.SurfaceActive : Colors.Transparent, Children = { nick, strip, all } };
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            all.IsVisible = !all.IsVisible;
            // The strip is always set to the opposite of the full row, so exactly one of them is
            // visible.
            strip.IsVisible = !all.IsVisible;
        };
        root.GestureRecognizers.Add(tap);
        // Screen readers get the row title followed by the named counts of the stones in the
        // strip, not the full ten.
        SemanticProperties.SetDescription(root, nick.Text + ": " + string.Join(", ", ArtifactRules
            .Strip(p.Counts).Select(x => ArtifactRules.CountName(x.Level, x.Count, L.Book))));
        return root;
    }

    private static View Gem(int level, int count, bool dim)
    {
        // Dimmed gems are drawn at 35% opacity.
        var g = new HorizontalStackLayout { Spacing = 2, Margin = new Thickness(0, 0, 10, 2), Opacity = dim ? 0.35 : 1 };
        g.Children.Add(new Image { Source = "gem" + level.ToString("00") + ".png", WidthRequest = 28, HeightRequest = 28 });
        g.Children.Add(new Label { Text = "×" + count, TextColor = Ui.Muted, FontSize = 13, VerticalOptions = LayoutOptions.Center });
        return g;
    }
}
