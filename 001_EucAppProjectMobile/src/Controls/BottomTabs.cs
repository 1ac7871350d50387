/*
 * Builds a grid with one equal star column per entry of AppTabs.All, each holding a tappable icon
 * and a short title, and lays a hairline across the top of all columns. A tap goes through
 * GoAsync. It does nothing when PageChrome says so. On its own tab it unwinds to the tab root. A
 * tab that needs sign-in while signed out asks to sign in first. Any other tab navigates the Shell
 * to the tab's route.
 */
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace EucAppProject.Mobile.Controls;

/// <summary>Нижняя лента вкладок <see cref="AppTabs.All"/>. active — вкладка, на которой стоит
/// страница; pushed — страница открыта поверх корня вкладки (тогда тап по своей вкладке ведёт
/// к её корню).</summary>
public sealed class BottomTabs : Grid
{
    private readonly string _active;
    private readonly bool _pushed;

    public BottomTabs(string active, bool pushed = false)
    {
        _active = active;
        _pushed = pushed;
        Padding = new Thickness(4, 6, 4, 8);
        BackgroundColor = Ui.SurfaceDeep;
        for (int i = 0; i < AppTabs.All.Count; i++)
        {
            ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            this.Add(TabView(AppTabs.All[i]), i, 0);
        }
        // The top padding is 6 and the margin is −6, so the line sits on the very top edge.
        // InputTransparent lets taps pass through to the first tab under it.
        var line = new BoxView { HeightRequest = 1, Color = Ui.Hairline, VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, -6, 0, 0), InputTransparent = true };
        this.Add(line, 0, 0);
        // The cast selects the BindableObject overload of SetColumnSpan, which stretches the line
        // over every tab column.
        SetColumnSpan((BindableObject)line, AppTabs.All.Count);
    }

    View TabView(AppTab tab)
    {
        var on = tab.Route == _active;
        var home = AppTabs.IsHome(tab.Route);
        // The home tab always uses its own ink, whether active or not. Other tabs use the accent
        // colour only while active.
        var ink = home ? Color.FromArgb(AppTabs.HomeInk) : on ? Ui.Accent : Ui.Muted;
        // Only the visible label is cut to MaxTitleChars. The full title still goes to the
        // screen-reader description below.
        var title = tab.Title.Length > AppTabs.MaxTitleChars ? tab.Title[..AppTabs.MaxTitleChars] : tab.Title;
        var v = new VerticalStackLayout
        {
            Spacing = 2, HorizontalOptions = LayoutOptions.Fill,
            Children =
            {
                new LineIcon(tab.Icon, ink, home ? AppTabs.HomeIconSize : AppTabs.IconSize, on ? 2.2 : 1.8)
                    { HorizontalOptions = LayoutOptions.Center },
                new Label { Text = title, FontSize = 10, TextColor = on ? Ui.Ink : Ui.Muted,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontAttributes = on ? FontAttributes.Bold : FontAttributes.None },
            },
        };
        SemanticProperties.SetDescription(v, tab.Title);
        Ui.Tap(v, () => GoAsync(tab), "вкладка " + tab.Route);
        return v;
    }

    async Task GoAsync(AppTab tab)
    {
        if (PageChrome.TapDoesNothing(tab.Route, _active, _pushed)) return;
        var nav = Shell.Current?.CurrentPage?.Navigation;
        // Own tab, opened over its root: back to the root of the tab.
        if (tab.Route == _active && nav != null) { await Nav.GoToSection(nav); return; }
        // If AppState cannot be resolved, the sign-in check is skipped and the tab opens directly.
        var state = IPlatformApplication.Current?.Services?.GetService(typeof(AppState)) as AppState;
        if (SignInGate.TabNeedsSignIn(tab.Route) && state != null && SignInGate.SignedOut(state))
        {
            // The lambda is handed on as the action to run after sign-in, so the person lands on
            // this tab once signed in.
            await Nav.AskSignInAsync(null, tab.Title, _ => Shell.Current.GoToAsync(AppTabs.Uri(tab.Route)), tab.Route);
            return;
        }
        AppLog.Info("NAV", "вкладка: " + tab.Route);
        if (Shell.Current != null) await Shell.Current.GoToAsync(AppTabs.Uri(tab.Route));
    }
}
