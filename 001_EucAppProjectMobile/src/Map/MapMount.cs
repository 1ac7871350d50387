/*
 * Puts a map into a host ContentView and returns the engine the caller should use. If the WebView
 * runtime matters here but is missing, the host gets an install panel and the caller gets a stub
 * engine. After a successful install, a recheck button builds the real engine. Otherwise the
 * engine is created at once and its map view is wrapped in a grid. The grid has a status badge and
 * a refresh button that report the engine's LayersChanged and Restored events.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Dispatching;

namespace EucAppProject.Mobile.Map;

/// <summary>
/// Вставка движка карты в страницу + плашка статуса слоёв.
/// </summary>
public static class MapMount
{
    /// <summary>
    /// Вставляет карту и возвращает созданный движок:
    ///  — WebView2 есть → движок + его MapView + плашка статуса;
    ///  — WebView2 нет → плашка с кнопкой «Установить» и заглушка движка;
    ///    после установки карта создаётся по кнопке повторной проверки.
    /// </summary>
    public static IMapEngine Attach(
        Microsoft.Maui.Controls.ContentView host,
        Func<IMapEngine> createEngine,
        IWebViewRuntime runtime)
    {
        // The install path runs only when the runtime reports itself relevant and unavailable.
        // When IsRelevant is false, the engine is created without checking availability.
        if (runtime.IsRelevant && !runtime.IsAvailable())
        {
            host.Content = BuildInstallPanel(runtime, host, createEngine);
            // The stub gives the caller a non-null engine even though no map exists yet.
            return new StubMapEngine();
        }

        // Фабрика зовётся ТОЛЬКО когда WebView2 есть.
        var engine  = createEngine();
        // The map view is built once here and becomes the bottom layer of the overlay grid.
        host.Content = WithOverlay(engine, engine.CreateMapView());
        return engine;
    }

    /// <summary>Карта во всей площади host, поверх неё — статус слоёв и кнопка обновления.</summary>
    static Microsoft.Maui.Controls.View WithOverlay(IMapEngine engine, Microsoft.Maui.Controls.View mapView)
    {
        var status    = new Microsoft.Maui.Controls.Label
        {
            Text = "", FontSize = 11, LineBreakMode = Microsoft.Maui.LineBreakMode.WordWrap,
            MaxLines = 2, TextColor = Ui.Ink,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
        };
        // The badge stays hidden until Flash receives non-empty text.
        var statusBox = new Microsoft.Maui.Controls.Border
        {
            Content = status, Padding = new Microsoft.Maui.Thickness(8, 4),
            StrokeThickness = 0, BackgroundColor = Ui.SurfaceDeep.WithAlpha(0.8f),
            IsVisible = false,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                { CornerRadius = new Microsoft.Maui.CornerRadius(8) },
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.End,
        };
        var refresh   = new Microsoft.Maui.Controls.Button
        {
            Text = "⟳", FontSize = 17, WidthRequest = 34, HeightRequest = 34,
            Padding = 0, CornerRadius = 17,
            BackgroundColor = Ui.SurfaceDeep.WithAlpha(0.8f), TextColor = Ui.Ink,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.End,
        };
        // One lazily created timer is shared by every Flash call of this overlay, so only one hide
        // countdown is ever pending.
        IDispatcherTimer? hideTimer = null;
        // A named local function, not a lambda, lets the Tick handler be removed and re-added
        // without stacking duplicates.
        void HideStatus(object? s, EventArgs e)
        {
            try { statusBox.IsVisible = false; } catch { }
        }
        // Shows text on the main thread. Empty text hides the badge, a sticky message stays until
        // the next Flash, and any other message hides 3 seconds after the latest call. Example: a
        // message at t=0 and another at t=2 stop the first countdown, so the badge hides at t=5.
        void Flash(string text, bool sticky)
        {
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    status.Text           = text;
                    statusBox.IsVisible   = text.Length > 0;
                    hideTimer?.Stop();
                    if (!sticky && text.Length > 0)
                    {
                        // With no current Application there is no dispatcher, so no timer is made
                        // and the message simply stays visible.
                        hideTimer ??= Microsoft.Maui.Controls.Application.Current?.Dispatcher.CreateTimer();
                        if (hideTimer is not null)
                        {
                            hideTimer.Interval   = TimeSpan.FromSeconds(3);
                            hideTimer.IsRepeating = false;
                            // Detaching before attaching keeps exactly one HideStatus
                            // subscription, however many times Flash runs.
                            hideTimer.Tick -= HideStatus;
                            hideTimer.Tick += HideStatus;
                            hideTimer.Start();
                        }
                    }
                }
                catch { }
            });
        }
        // A failed layer status (Ok false) stays on screen; a successful one fades after the
        // timeout.
        engine.LayersChanged += (_, st) => Flash(st.Human(), sticky: !st.Ok);
        engine.Restored += (_, n) =>
            Flash(L.F("mapmnt.restored", n), sticky: false);
        refresh.Clicked += (_, _) =>
        {
            // The message is shown before ForceRefresh, and any exception from the refresh is
            // swallowed so the click handler never throws.
            Flash(L.T("mapmnt.refreshing"), sticky: false);
            try { engine.ForceRefresh(); } catch { }
        };
        var tools = new Microsoft.Maui.Controls.VerticalStackLayout
        {
            Spacing = 6, HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.End,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.End,
            Margin = new Microsoft.Maui.Thickness(0, 0, 10, 10),
            Children = { statusBox, refresh },
        };
        // A Grid with no rows or columns puts both children in the same cell. The tools column is
        // added second, so it draws over the map, anchored bottom-right by its options and margin.
        var grid = new Microsoft.Maui.Controls.Grid();
        grid.Children.Add(mapView);
        grid.Children.Add(tools);
        return grid;
    }

    /// <summary>Плашка «WebView2 не установлен + кнопка Установить».</summary>
    static Microsoft.Maui.Controls.View BuildInstallPanel(
        IWebViewRuntime runtime, Microsoft.Maui.Controls.ContentView host,
        Func<IMapEngine> createEngine)
    {
        var title  = new Microsoft.Maui.Controls.Label
        {
            Text = L.T("mapmnt.title"),
            FontSize = 18, FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
        };
        var sub    = new Microsoft.Maui.Controls.Label
        {
            Text = L.T("mapmnt.body"),
            FontSize = 14, HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
        };
        var status = new Microsoft.Maui.Controls.Label
        {
            Text = "", FontSize = 13, IsVisible = false,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
        };
        var bar    = new Microsoft.Maui.Controls.ProgressBar
            { Progress = 0, IsVisible = false, HeightRequest = 6 };
        var button = new Microsoft.Maui.Controls.Button
        {
            Text = L.T("mapmnt.btn_install"),
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
        };
        var recheck = new Microsoft.Maui.Controls.Button
        {
            Text = L.T("mapmnt.btn_done"),
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            IsVisible         = false,
        };
        // The button stays disabled for the whole download so a second install cannot start. It is
        // re-enabled after success or failure.
        button.Clicked += async (_, _) =>
        {
            button.IsEnabled = false;
            status.IsVisible = true;
            status.Text      = L.T("mapmnt.downloading");
            bar.IsVisible    = true;
            bar.Progress     = 0;
            // Each progress value is posted to the main thread before it reaches the bar.
            var progress = new System.Progress<double>(p =>
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => bar.Progress = p));
            bool ok;
            // A thrown exception counts the same as a false result.
            try { ok = await runtime.DownloadAndInstallAsync(progress); }
            catch { ok = false; }
            bar.IsVisible = false;
            if (ok)
            {
                status.Text     = L.T("mapmnt.started");
                // After success, the user must press recheck, and the install button is relabeled
                // for another attempt.
                recheck.IsVisible = true;
                button.Text       = L.T("mapmnt.btn_again");
            }
            else
            {
                status.Text = L.T("mapmnt.failed");
            }
            button.IsEnabled = true;
        };
        recheck.Clicked += (_, _) =>
        {
            if (runtime.IsAvailable())
            {
                // The engine is created only after availability is confirmed. It lives only inside
                // this handler; Attach has already returned the stub to its caller.
                var engine = createEngine();
                // This path sets the bare map view with no status overlay, then calls ShowSeed.
                host.Content = engine.CreateMapView();
                engine.ShowSeed();
            }
            else
            {
                // If the runtime is still unavailable, the panel stays and only the status text
                // changes.
                status.Text = L.T("mapmnt.not_yet");
            }
        };
        // A ScrollView lets the panel scroll when it is taller than the host.
        var scroll = new Microsoft.Maui.Controls.ScrollView();
        scroll.Content = new Microsoft.Maui.Controls.VerticalStackLayout
        {
            Spacing = 14,
            Padding = new Microsoft.Maui.Thickness(24),
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            Children = { title, sub, button, bar, status, recheck },
        };
        return scroll;
    }
}
