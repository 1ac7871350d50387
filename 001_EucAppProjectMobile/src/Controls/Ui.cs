/*
 * Builds the shared pieces of the app's screens in code: theme colours, buttons, cards, headers,
 * menu tiles, settings rows and tap handling. Every colour property reads UiTheme again on each
 * access. Controls built after a theme switch get the new set, while controls already built keep
 * the colours they were given. The larger builders reuse the smaller ones: Tile and Rows wrap
 * their content in Card, Tile and Row take input through Tap, and Tile text is resized by
 * FitWords. Tap handlers, the back button and the post-login tab switch catch exceptions and log
 * them with AppLog rather than letting them escape an event handler.
 */
using System;
using System.Threading.Tasks;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

// Общие «кирпичики» экранов вкладочного приложения: фон, карточка, нажатие с подсветкой,
// строка-тайл. Всё — на цветах из UiTheme, которые читаются заново при каждом обращении,
// так что светлая и тёмная темы выглядят одинаково.
namespace EucAppProject.Mobile.Controls;

public static class Ui
{
    // Цвета читаются из активного набора темы: светлого или тёмного.
    public static Color Bg           => UiTheme.C.Bg;
    /// <summary>
    /// Each getter reads the current value from the theme, so a caller that caches the Color in a
    /// field will not follow a later theme change.
    /// </summary>
    public static Color BgSunken     => UiTheme.C.BgSunken;
    public static Color Surface      => UiTheme.C.Surface;
    public static Color SurfaceDeep  => UiTheme.C.SurfaceDeep;
    public static Color SurfaceRaised => UiTheme.C.SurfaceRaised;
    public static Color Edge         => UiTheme.C.Edge;
    public static Color Hairline     => UiTheme.C.Hairline;
    public static Color BorderSubtle => UiTheme.C.BorderSubtle;
    public static Color Ink          => UiTheme.C.Ink;
    public static Color Body         => UiTheme.C.Body;
    public static Color Soft         => UiTheme.C.Soft;
    public static Color Muted        => UiTheme.C.Muted;
    public static Color Faint        => UiTheme.C.Faint;
    /// <summary>
    /// The accent family reads UiTheme directly rather than the UiTheme.C set. AccentText maps to
    /// Bright and AccentDeep maps to Ink, so these names do not match the theme member they return.
    /// </summary>
    public static Color Accent       => UiTheme.Accent;
    public static Color AccentText   => UiTheme.Bright;
    public static Color AccentDeep   => UiTheme.Ink;
    public static Color AccentDim    => UiTheme.Dim;
    public static Color Ok           => UiTheme.C.Ok;
    public static Color OkText       => UiTheme.C.OkText;
    public static Color BgTop        => UiTheme.C.BgTop;
    public static Color BgBottom     => UiTheme.C.BgBottom;
    public static Color CardTop      => UiTheme.C.CardTop;
    public static Color CardBottom   => UiTheme.C.CardBottom;
    public static Color Amber        => UiTheme.C.Amber;
    public static Color AmberText    => UiTheme.C.AmberText;
    public static Color Violet       => UiTheme.C.Violet;
    public static Color Sky          => UiTheme.C.Sky;
    public static Color Red          => UiTheme.C.Red;
    public static Color Danger       => UiTheme.C.Danger;
    public static Color GoldDeep     => UiTheme.C.GoldDeep;
    public static Color Chevron      => UiTheme.C.Chevron;
    public static Color OnSignal     => UiTheme.C.OnSignal;
    public static Color Scrim        => UiTheme.C.Scrim;
    public static Color WarnTint     => UiTheme.C.WarnTint;
    public static Color DangerTint   => UiTheme.C.DangerTint;
    public static Color OkTint       => UiTheme.C.OkTint;
    public static Color EdgeSoft     => UiTheme.C.EdgeSoft;
    public static Color Gray         => UiTheme.C.Gray;
    public static Color VioletDeep   => UiTheme.C.VioletDeep;
    public static Color WarnTintDeep => UiTheme.C.WarnTintDeep;
    public static Color OkDeep       => UiTheme.C.OkDeep;
    public static Color Orange       => UiTheme.C.Orange;
    /// <summary>
    /// AccentChip and SurfaceActive both return UiTheme.ChipTop, so they always give the same
    /// colour.
    /// </summary>
    public static Color AccentChip   => UiTheme.ChipTop;
    public static Color SurfaceActive => UiTheme.ChipTop;
    public static Color AccentTint   => UiTheme.Tint;
    public static Color AccentChipDeep => UiTheme.ChipBottom;
    public static Color Shadow       => UiTheme.C.Shadow;
    public static Color OnStrong     => UiTheme.C.OnStrong;
    public static Color DangerDeep   => UiTheme.C.DangerDeep;
    public static Color ActionWarm   => UiTheme.C.ActionWarm;
    public static Color ScrimSoft    => UiTheme.C.ScrimSoft;

    // Фон «бумаги» — страницы-редактора.
    public static Color Paper        => UiTheme.C.Bg;

    // Пояснение мелким приглушённым текстом.
    public static Label Note(string text) => new()
    {
        Text = text, TextColor = Muted, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap,
    };

    // Кнопка-ссылка: без фона, текст акцентом.
    public static Microsoft.Maui.Controls.Button Link(string text) => new()
    {
        Text = text, BackgroundColor = Colors.Transparent, TextColor = AccentText, FontSize = 14,
        Padding = new Thickness(0, 6), HorizontalOptions = LayoutOptions.Start,
    };

    // Основная кнопка: фон акцентом, текст поверх акцента.
    public static Microsoft.Maui.Controls.Button Button(string text) => new()
    {
        Text = text, BackgroundColor = Accent, TextColor = AccentDeep, FontSize = 16,
        FontAttributes = FontAttributes.Bold, CornerRadius = 14, HeightRequest = 48,
    };

    // Экран-столбец редактора: прокрутка с отступами, виды сверху вниз.
    public sealed class Screen : ScrollView
    {
        /// <summary>
        /// Views are added to the column in argument order. With no arguments the screen is an
        /// empty padded column.
        /// </summary>
        public Screen(params View[] views)
        {
            // The bottom padding of 24 is larger than the top padding of 12, which leaves room
            // after the last view when the screen is scrolled to the end.
            var col = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(16, 12, 16, 24) };
            foreach (var v in views) col.Add(v);
            Content = col;
        }
    }

    // Подсказка к виду: всплывает при наведении и читается голосом.
    public static void Tip(View v, string text)
    {
        // The same text serves as the hover tooltip and as the screen-reader hint, so the two
        // cannot drift apart.
        ToolTipProperties.SetText(v, text);
        SemanticProperties.SetHint(v, text);
    }

    /// <summary>
    /// Shared by Card and Tile, which pass their radius here to build the Border StrokeShape.
    /// </summary>
    public static RoundRectangle Round(double r) => new() { CornerRadius = r };

    // MAUI-обвязка LinearGradientBrush: сверху вниз и слева направо.
    public static LinearGradientBrush Down(Color top, Color bottom)
        => new(new GradientStopCollection { new GradientStop(top, 0f), new GradientStop(bottom, 1f) },
            new Point(0, 0), new Point(0, 1));

    /// <summary>
    /// Start and end points are relative to the brush bounds, so (0,0) to (1,0) spans the full
    /// width whatever the control's size.
    /// </summary>
    public static LinearGradientBrush Across(Color left, Color right)
        => new(new GradientStopCollection { new GradientStop(left, 0f), new GradientStop(right, 1f) },
            new Point(0, 0), new Point(1, 0));

    /// <summary>
    /// A new brush is built on each call from the current theme colours, so a page that calls this
    /// again after a theme switch gets the new gradient.
    /// </summary>
    public static Brush PageBrush() => Down(BgTop, BgBottom);

    public static Brush CardBrush() => Down(CardTop, CardBottom);

    /// <summary>
    /// Runs horizontally from Accent to AccentDim, unlike the page and card brushes, which run top
    /// to bottom.
    /// </summary>
    public static Brush AccentBrush() => Across(Accent, AccentDim);

    /// <summary>
    /// Returns a constant true, and no setting is read here.
    /// </summary>
    public static bool AnimationsOn() => true;

    // Карточка — скруглённый блок с рамкой. По умолчанию радиус 18 и без внутренних полей.
    public static Border Card(View content, Color? bg = null, Color? border = null, double radius = 18, Thickness? pad = null)
    {
        // The initializer sets BackgroundColor before the PropertyChanged handler below is
        // attached, so this first assignment never clears the gradient.
        var card = new Border
        {
            BackgroundColor = bg ?? Surface,
            Stroke = new SolidColorBrush(border ?? Edge),
            StrokeThickness = 1,
            StrokeShape = Round(radius),
            Padding = pad ?? new Thickness(0),
            Content = content,
        };
        // bg is checked rather than card.BackgroundColor because the initializer has already
        // replaced a null bg with Surface.
        if (bg == null)   // цвет не задан — карточка получает градиент
        {
            // In MAUI, Background takes precedence over BackgroundColor, so the Surface colour set
            // above stays hidden while this gradient is present.
            card.Background = CardBrush();
            // Если позже кто-то задаст цвет фона, градиент ему уступает.
            card.PropertyChanged += (_, e) =>
            {
                // The event name is matched as a plain string. Clearing Background lets a
                // BackgroundColor assigned later show through, and the non-null check makes this
                // happen once.
                if (e.PropertyName == "BackgroundColor" && card.Background != null)
                {
                    card.Background = null;
                }
            };
        }
        return card;
    }

    // Заголовок вкладки: название слева, справа — кнопки-действия.
    public static Grid TabHeader(string title, params View[] actions)
    {
        // Column 0 is a star column, so the title takes all width that the Auto action columns
        // leave over and is cut with an ellipsis when space runs out.
        var grid = new Grid
        {
            Padding = new Thickness(16, 6 + StatusBarHeight(), 8, 4),
            ColumnSpacing = 0,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star) },
        };
        grid.Add(new Label
        {
            Text = title,
            TextColor = Ink,
            FontSize = 24,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            MaxLines = 1,
            LineBreakMode = LineBreakMode.TailTruncation,
        }, 0, 0);
        // Actions start at column 1. With two actions the grid has columns star, Auto, Auto, and
        // the actions land in columns 1 and 2.
        var c = 1;
        foreach (var a in actions)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            grid.Add(a, c++, 0);
        }
        return grid;
    }

    // Заголовок вложенного экрана: кнопка «назад», название, справа кнопки-действия.
    public static Grid BackHeader(Page page, string title, params View[] actions)
    {
        // The star title column sits between the Auto back column and the action columns, so the
        // back button stays on the left whatever the title length.
        var grid = new Grid
        {
            Padding = new Thickness(4, 4 + StatusBarHeight(), 8, 4),
            ColumnSpacing = 4,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
        };
        // The 48×48 size gives the back button a full touch target even though its text is a
        // single character.
        var back = new Button
        {
            Text = "‹",
            WidthRequest = 48, HeightRequest = 48, Padding = 0,
            BackgroundColor = Colors.Transparent,
            TextColor = Body,
        };
        // Глобальный стиль BackButton поверх.
        if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue("BackButton", out var style) ?? false)
            if (style is Style s)
            {
                // A BackButton style found in application resources replaces the colours and sizes
                // set above wherever that style defines them. If the resource is missing or is not
                // a Style, those local values stay.
                back.Style = s;
            }
        // Голос читает не «‹», а «назад».
        SemanticProperties.SetDescription(back, L.T("control.ui.back"));
        // The page may veto going back through IBackGuard. If InterceptBack throws, the exception
        // is ignored and navigation goes ahead as if nothing was intercepted.
        back.Clicked += async (_, _) =>
        {
            try
            {
                if (page is IBackGuard guard && guard.InterceptBack()) return;   // страница сама обработала «назад»
            }
            catch { }
            // A failing Nav.Back is logged with only its exception type name, so the message text
            // does not reach the log.
            try { await Nav.Back(page.Navigation, page); }
            catch (System.Exception ex)
            { AppLog.Warn("NAV", "«назад»: " + ex.GetType().Name); }
        };
        grid.Add(back, 0, 0);
        grid.Add(new Label
        {
            Text = title,
            TextColor = Ink,
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
        }, 1, 0);
        // Columns 0 and 1 hold the back button and the title, so actions are placed from column 2
        // onward, one new Auto column each.
        var c = 2;
        foreach (var a in actions)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            grid.Add(a, c++, 0);
        }
        return grid;
    }

    // Заголовок группы («Профиль», «Поддержать»): имя слева, необязательная ссылка справа
    // в той же строке.
    public static View GroupTitle(string text, string link = null, System.Func<Task> go = null, bool caps = false, string linkLogAs = null)
    {
        // The Auto column on the right stays empty when no link is shown, so the title still fills
        // the row.
        var g = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Margin = new Thickness(4, 4, 4, 0),
        };
        // caps switches to small upper-case muted text with no bold. Otherwise the title is
        // 15-point bold in the Soft colour.
        g.Add(new Label
        {
            Text = caps ? text.ToUpperInvariant() : text,
            TextColor = caps ? Muted : Soft,
            FontSize = caps ? 13 : 15,
            FontAttributes = caps ? FontAttributes.None : FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        }, 0, 0);
        // The link is shown only when both the text and the action are given. Either one alone is
        // ignored.
        if (link != null && go != null)
        {
            var l = new Label
            {
                Text = link,
                TextColor = AccentText,
                FontSize = 13,
                Padding = new Thickness(8, 10),
                VerticalOptions = LayoutOptions.Center,
            };
            // The 8 by 10 padding widens the label's tap area beyond its text. The log name falls
            // back to the visible link text when linkLogAs is null.
            Tap(l, go, linkLogAs ?? link);
            g.Add(l, 1, 0);
        }
        return g;
    }

    // Карточка из нескольких рядов, между рядами — тонкая линия с отступом 14 слева.
    public static Border Rows(params View[] rows)
    {
        // Spacing stays 0 because the hairlines between rows do the separating.
        var stack = new VerticalStackLayout { Spacing = 0 };
        for (var i = 0; i < rows.Length; i++)
        {
            // A separator goes only before the second row and later ones, so three rows get two
            // lines. An empty call gives an empty card.
            if (i > 0)
            {
                stack.Add(new BoxView { HeightRequest = 1, Color = Hairline, Margin = new Thickness(14, 0, 0, 0) });
            }
            stack.Add(rows[i]);
        }
        // No background colour is passed, so the row card gets the gradient brush from Card.
        return Card(stack);
    }

    // Плитка меню: иконка в скруглённом квадрате, название и подпись под ним.
    public static Border Tile(string icon, Color iconColor, string title, string sub,
        System.Func<Task> tap, string logAs = null)
    {
        // Column 0 holds the icon square and the star column 1 holds the text, so long titles use
        // the width that remains.
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(14, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // The icon square uses the icon colour at 16 % opacity, and InputTransparent lets taps
        // pass through to the card's recognizer.
        grid.Add(new Border
        {
            BackgroundColor = iconColor.WithAlpha(0.16f),
            StrokeThickness = 0,
            StrokeShape = Round(11),
            WidthRequest = 38, HeightRequest = 38,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true,
            Content = new LineIcon(icon, iconColor, 24, 1.8)
            {
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            },
        }, 0, 0);
        // The column's vertical padding of 8 keeps two-line text off the card edges when the tile
        // grows past its minimum height.
        var copy = new VerticalStackLayout
        {
            Spacing = 2, VerticalOptions = LayoutOptions.Center, InputTransparent = true,
            Padding = new Thickness(0, 8),
        };
        // The title is resized to fit the tile width through FitWords.
        copy.Add(FitWords(new Label
        {
            Text = title, TextColor = Ink, FontSize = 15, FontAttributes = FontAttributes.Bold,
            InputTransparent = true,
        }));
        // The subtitle label is left out entirely when sub is null or empty, so a title-only tile
        // centres its single line.
        if (!string.IsNullOrEmpty(sub))
        {
            copy.Add(FitWords(new Label
            {
                Text = sub, TextColor = Muted, FontSize = 12, InputTransparent = true,
            }));
        }
        grid.Add(copy, 1, 0);
        // A radius of 16 is passed instead of Card's default of 18, and no colour is given, so the
        // tile gets the card gradient.
        var card = Card(grid, radius: 16);
        card.MinimumHeightRequest = 76;
        // The recognizer sits on the whole card, which is why the inner views are
        // input-transparent. The screen reader gets the plain title as the tile's description.
        Tap(card, tap, logAs ?? title);
        SemanticProperties.SetDescription(card, title);
        return card;
    }

    // Подгоняет размер шрифта надписи под её ширину при каждом изменении размера.
	public static Label FitWords(Label l)
    {
        // The size is captured once before any resize, so each later fit starts from the original
        // size and does not keep shrinking from an already reduced one.
        var baseSize = l.FontSize;
        l.SizeChanged += (_, _) =>
        {
            try
            {
                // Before the first layout the width is not positive, so no size is computed until
                // a real width exists.
                if (l.Width <= 0) return;
                var want = LayoutFitRule.SizeFor(baseSize, l.Text, l.Width, FontSizes.WindowFontScale);
                // The 0.01 tolerance avoids setting a near-equal size, which would re-measure the
                // label and fire SizeChanged again.
                if (Math.Abs(want - l.FontSize) > 0.01)
                {
                    l.FontSize = want;
                }
            }
            catch { }
        };
        return l;
    }

    // Нажатие: пока предыдущее ещё выполняется, повторные нажатия игнорируются;
    // ошибка действия попадает в журнал.
    public static void Tap(View v, Func<Task> go, string what)
    {
        // The busy flag is captured per view, so each view has its own guard. A second tap while
        // the first action is awaiting is dropped, not queued.
        var busy = false;
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            if (busy) return;
            busy = true;
            // A synchronous throw from go is caught here as well, and finally clears busy in every
            // case, so the view takes taps again after a failure.
            try { await go(); }
            catch (Exception ex)
            { AppLog.Warn("UI", "нажатие «" + what + "»: " + ex.GetType().Name); }
            finally { busy = false; }
        };
        v.GestureRecognizers.Add(tap);
    }

    // «Откроется только после входа»: вошедшему — открыть, гостю — предложить войти.
    public static async Task OpenSignedIn(Page page, ApiClient api, string what,
        Func<INavigation, Task> open, string tab = null, string logWhat = null)
    {
        // Снимка состояния ещё может не быть — тогда проверяется сохранённый сеанс.
        var signedIn = api.State?.HasToken ?? false;
        // The token check on the in-memory state comes first. The saved-token lookup runs only
        // when that check does not show a token, including when State is null.
        if (!signedIn)
        {
            signedIn = await api.HasSavedTokenAsync();
        }
        // A signed-in user opens at once unless the state reports a reason against it, in which
        // case the user is asked first. A null state skips the question.
        if (signedIn)
        {
            var state = api.State;
            if (state != null && TabOnline.Why(state.SignInKnown, true, state.Online) != null)
            {
                // Без связи — спросить, открывать ли всё равно.
                if (!await PageDialogs.Host(page).DisplayAlert(L.T("nav.offline.title"), L.F("nav.offline.body", what), L.T("common.open"), L.T("common.cancel")))
                {
                    // Cancelling the offline question ends the call without opening anything.
                    return;
                }
            }
            // open is handed the calling page's navigation stack, not a tab's stack.
            await open(page.Navigation);
            return;
        }
        // Without a tab the original open is passed to the sign-in flow as is. With a tab it is
        // wrapped so the tab is selected first.
        await Nav.AskSignInAsync(page, what, tab == null ? open : AfterLoginOn(tab, open), logWhat);
    }

    // После входа — сначала на нужную вкладку, затем открыть экран в её стеке.
    static System.Func<INavigation, Task> AfterLoginOn(string tab, System.Func<INavigation, Task> open)
        => async nav =>
        {
            // A failed tab switch is logged by exception type only, and the screen is still opened
            // afterwards.
            try { await Shell.Current.GoToAsync(AppTabs.Uri(tab)); }
            catch (System.Exception ex)
            { AppLog.Warn("NAV", "после входа: вкладка: " + ex.GetType().Name); }
            // The navigation stack is taken after the switch, so the screen is pushed onto the
            // current page of the newly selected tab. nav is used only when Shell has no current
            // page.
            var host = Shell.Current?.CurrentPage?.Navigation ?? nav;   // на вкладке — какой экран там сейчас будет
            await open(host);
        };

    /// <summary>
    /// Returns 0, so the header top padding is just the fixed 6 or 4.
    /// </summary>
    public static double StatusBarHeight() => 0;

    // Строка настроек: иконка, заголовок, подпись; справа — что передано или шеврон.
    public sealed class Row : Grid
    {
        /// <summary>
        /// _own holds the caller's subtitle. It is kept apart from _why so that clearing the reason
        /// brings back the earlier subtitle.
        /// </summary>
        private string _own;
        private string _why;

        public Label Title { get; }
        public Label Sub { get; }

        /// <summary>
        /// trailing, when given, takes the right-hand column. A chevron is drawn there only when
        /// there is a tap action and no trailing view.
        /// </summary>
        public Row(string icon, Color iconColor, string title, string sub = null,
            Func<Task> tap = null, View trailing = null, string logAs = null)
        {
            // A null sub is stored as an empty string, so Render can read its Length without a
            // null check.
            _own = sub ?? "";
            Padding = new Thickness(14, 8, 10, 8);
            // Подпись переносится по словам, строка растёт по высоте.
            MinimumHeightRequest = 58;
            ColumnSpacing = 14;
            ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            this.Add(new LineIcon(icon, iconColor, 22, 1.8), 0, 0);
            Title = new Label { Text = title, TextColor = Ink, FontSize = 16, InputTransparent = true };
            Sub = new Label
            {
                Text = sub ?? "", TextColor = Muted, FontSize = 12,
                IsVisible = !string.IsNullOrEmpty(sub),
                LineBreakMode = LineBreakMode.WordWrap,
                InputTransparent = true,
            };
            this.Add(new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, InputTransparent = true,
                Children = { Title, Sub } }, 1, 0);
            if (trailing != null)
            {
                this.Add(trailing, 2, 0);
            }
            else if (tap != null)
            {
                this.Add(new LineIcon("chevron", Ui.Chevron, 18, 1.8), 2, 0);
            }
            // The tap is attached even when a trailing view is shown, so the whole row reacts, not
            // just the chevron.
            if (tap != null)
            {
                Ui.Tap(this, tap, logAs ?? title);
            }
            SemanticProperties.SetDescription(this, title);   // голос читает название пункта
        }

        /// <summary>
        /// Updates only the caller's subtitle. While a reason is set, the new text is stored but
        /// stays hidden until SetWhy(null).
        /// </summary>
        public void SetSub(string text)
        {
            _own = text ?? "";
            Render();
        }

        // Причина, по которой ряд закрыт, или null — ряд свободен. Причина заменяет подпись.
        public void SetWhy(string why)
        {
            _why = why;
            Render();
            // Opacity comes from SignInGate from whether a reason is present, and it is assigned
            // only when it differs from the current value.
            var want = SignInGate.Opacity(why != null);
            if (Opacity != want)
            {
                Opacity = want;
            }
        }

        private void Render()
        {
            // A non-null reason wins even when it is empty, and an empty text hides the subtitle.
            // For example, SetWhy(null) after SetSub("x") shows "x" again.
            var text = _why ?? _own;
            if (Sub.Text != text) Sub.Text = text;
            // Visibility follows the text: an empty result hides the label, so the title centres
            // alone in the row.
            var visible = text.Length > 0;
            if (Sub.IsVisible != visible) Sub.IsVisible = visible;
        }
    }
}
