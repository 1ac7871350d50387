// STAND-IN for the MAUI platform: runs EucAppProject.Mobile with no screen. It installs what the platform
// gives the app (HeadlessPlatform.cs), starts MauiProgram.CreateMauiApp() and its window, then shows the
// current page as numbered text lines and takes typed commands. Not part of the app.
//   dotnet run --project stubs/Host -- --api http://127.0.0.1:5080/api/ [--data DIR]
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using EucAppProject.Host;
using EucAppProject.Mobile;
using EucAppProject.Mobile.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

string? Opt(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
HeadlessPlatform.Install(Opt("--data") ?? Path.Combine(Path.GetTempPath(), "euc-host"));
if (Opt("--api") is { } api)
{
    // The app's saved config (RemoteConfig.LoadSavedNow reads it), pointing at the given backend.
    var cfg = new RemoteConfig().LoadSavedNow();
    cfg.ApiBaseUrl = api;
    Preferences.Set("app_config_json", JsonSerializer.Serialize(cfg));
}
var view = new TextView(HeadlessPlatform.Start(MauiProgram.CreateMauiApp));
var main = HeadlessPlatform.Main;
var ready = new SemaphoreSlim(0);
bool pending = true, quit = false;
DateTime since = DateTime.UtcNow, lastWork = since;
new Thread(() =>
{
    // One command at a time: the next line is read once the page has settled and been printed.
    for (string? line = ""; line != null;)
    {
        ready.Wait();
        line = Console.ReadLine();
        main.Dispatch(() => { pending = true; since = DateTime.UtcNow; quit = !view.Run(line); });
    }
}) { IsBackground = true }.Start();
while (!quit)
{
    if (main.RunOne(50)) lastWork = DateTime.UtcNow;
    if (!pending) continue;
    try { HeadlessPlatform.Show(view.Current); } catch { } // a page that fails to build says so below
    var now = DateTime.UtcNow;
    if (now - lastWork < TimeSpan.FromMilliseconds(500) && now - since < TimeSpan.FromSeconds(5)) continue;
    pending = false;
    try { Console.Write(view.Render()); } catch (Exception e) { Console.WriteLine($"! {e}"); }
    ready.Release();
}

/// <summary>The current page as numbered lines, and the commands that act on those numbers.</summary>
public sealed class TextView(Window window)
{
    readonly List<object> _targets = new();
    readonly StringBuilder _out = new();
    readonly ConditionalWeakTable<object, View> _cells = new();
    readonly ConditionalWeakTable<ItemsView, object> _shown = new();

    public Page Current
    {
        get
        {
            // The Shell makes its pages when the platform shows them: the section's top page, else its content.
            var section = (window.Page as Shell)?.CurrentItem?.CurrentItem;
            var p = window.Page!.Navigation.ModalStack.LastOrDefault() ?? section?.Stack.LastOrDefault()
                ?? ((IShellContentController?)section?.CurrentItem)?.GetOrCreateContent() ?? window.Page!;
            while (true)
                switch (p)
                {
                    case NavigationPage n: p = n.CurrentPage; break;
                    case TabbedPage t: p = t.CurrentPage; break;
                    case FlyoutPage f: p = f.Detail; break;
                    default: return p;
                }
        }
    }

    public string Render()
    {
        _targets.Clear();
        _out.Clear();
        if (HeadlessPlatform.Dialogs.LastOrDefault() is { } d)
        {
            _out.AppendLine($"== dialog: {d.Title} ==");
            if (!string.IsNullOrEmpty(d.Message)) _out.AppendLine(d.Message);
            if (d.Input != null) Line("", $"[{d.Input}]", d);
            for (var i = 0; i < d.Buttons.Length; i++) { var n = i; Line("", $"<{d.Buttons[i]}>", (Action)(() => d.Choose(n))); }
        }
        else
        {
            _out.AppendLine($"== {Current.Title} ({(window.Page as Shell)?.CurrentState?.Location}) ==");
            Walk(Current, "", false);
        }
        _out.AppendLine("> tap N | type N text/number | toggle N | pick N index | back | go //route | quit (more in README)");
        return _out.ToString();
    }

    void Line(string indent, string text, object target)
    {
        _targets.Add(target);
        _out.AppendLine($"{indent}{_targets.Count}. {text}{(target is VisualElement { IsEnabled: false } ? " (disabled)" : "")}");
    }

    static bool Tappable(Element e) => e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

    void Walk(Element e, string ind, bool quiet)
    {
        if (e is VisualElement { IsVisible: false }) return;
        switch (e)
        {
            case Label l:
                if ((!quiet || Tappable(l)) && Text(l) is { Length: > 0 } s) Line(ind, Tappable(l) ? $"<{s}>" : s, l);
                return;
            case Button b: Line(ind, $"<{Name(b)}>", b); return;
            case ImageButton: Line(ind, "<image button>", e); return;
            case InputView iv:
                Line(ind, $"[{(iv.Placeholder is { Length: > 0 } ph ? ph + ": " : "")}{(iv is Entry { IsPassword: true } ? new string('*', iv.Text?.Length ?? 0) : iv.Text)}]", iv);
                return;
            case Switch sw: Line(ind, $"switch {(sw.IsToggled ? "ON" : "off")}", sw); return;
            case CheckBox c: Line(ind, $"[{(c.IsChecked ? "x" : " ")}]", c); return;
            case RadioButton r: Line(ind, $"({(r.IsChecked ? "*" : " ")}) {r.Content}", r); return;
            case Picker p: Line(ind, $"picker {p.Title}: {p.SelectedItem} | {string.Join(", ", p.Items.Select((x, i) => $"{i}={x}"))}", p); return;
            case Slider sl: Line(ind, $"slider {sl.Value:0.##} ({sl.Minimum}..{sl.Maximum})", sl); return;
            case ItemsView iv: Items(iv, ind); return;
            case GraphicsView g: Line(ind, Canvas(g), g); return;
        }
        var tap = Tappable(e);
        if (tap) Line(ind, $"<{Name(e)}>", e);
        foreach (var c in ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>()) Walk(c, ind, quiet || tap);
        if (e is EucAppProject.Mobile.Map.MapLibreWeb.MapLibreWebEngine.MapWebView map) MapLines.List(map, t => _out.AppendLine(ind + t), (t, o) => Line(ind, t, o));
    }

    void Items(ItemsView iv, string ind)
    {
        var n = 0;
        foreach (var item in iv.ItemsSource ?? Array.Empty<object>())
        {
            n++;
            var t = iv.ItemTemplate is DataTemplateSelector sel ? sel.SelectTemplate(item, iv) : iv.ItemTemplate;
            var selectable = iv is SelectableItemsView { SelectionMode: not SelectionMode.None };
            if (t == null) { Line(ind, $"• {item}", (iv, item)); continue; }
            // Cells are made from the item template as the platform would, and kept per item.
            var cell = _cells.GetValue(item, _ => { var v = (View)t.CreateContent(); v.BindingContext = item; return v; });
            if (selectable) Line(ind, $"• {Name(cell)}", (iv, item));
            Walk(cell, ind + "  ", selectable);
        }
        if (n == 0 && iv.EmptyView is string empty) _out.AppendLine(ind + empty);
        // A screen showing all the items: the platform tells the view what is visible whenever that changes.
        if (n > 0 && !(_shown.TryGetValue(iv, out var was) && (int)was == n))
        {
            _shown.AddOrUpdate(iv, n);
            iv.SendScrolled(new ItemsViewScrolledEventArgs { FirstVisibleItemIndex = 0, CenterItemIndex = n / 2, LastVisibleItemIndex = n - 1 });
        }
    }

    static string? Text(Label l) => l.FormattedText is { } f ? string.Concat(f.Spans.Select(s => s.Text)) : l.Text;

    // What a screen reader would say: the texts inside, else the semantic description (icons).
    static string Name(Element e) => string.Join(" · ", Texts(e)) is { Length: > 0 } t ? t : Described(e) ?? e.GetType().Name;

    static string? Described(Element e) => SemanticProperties.GetDescription(e) is { Length: > 0 } d ? d
        : ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>().Select(Described).FirstOrDefault(d => d != null);

    static IEnumerable<string> Texts(Element e) => e switch
    {
        VisualElement { IsVisible: false } => [],
        Label l => Text(l) is { Length: > 0 } s ? [s] : [],
        Button { Text.Length: > 0 } b => [b.Text],
        _ => ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>().SelectMany(Texts),
    };

    /// <summary>Runs one typed command; false to quit.</summary>
    public bool Run(string? line)
    {
        if (line == null || line.Trim() == "quit") return false;
        var w = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            object T() => _targets[int.Parse(w[1]) - 1] switch { VisualElement { IsEnabled: false } => throw new InvalidOperationException("the control is disabled"), var t => t };
            double[] Num() => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            switch (w.FirstOrDefault())
            {
                case null: break;
                case "tap": Tap(T()); break;
                case "hold" when T() is View v && v.GestureRecognizers.OfType<PointerGestureRecognizer>().FirstOrDefault() is { } pg:
                    // A finger held down for a second, then lifted: the platform's touch code calls the internal SendPointerPressed/Released.
                    void Finger(string name)
                    {
                        var send = typeof(PointerGestureRecognizer).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!;
                        send.Invoke(pg, send.GetParameters().Select((p, i) => i == 0 ? v : p.HasDefaultValue ? p.DefaultValue : null).ToArray());
                    }
                    Finger("SendPointerPressed");
                    HeadlessPlatform.Main.DispatchDelayed(TimeSpan.FromSeconds(1), () => Finger("SendPointerReleased"));
                    break;
                case "touch" when T() is GraphicsView gv: var at = Num(); Touch(gv, new((float)at[1], (float)at[2]), new((float)at[1], (float)at[2])); break;
                case "drag" when T() is GraphicsView gv: var xy = Num(); Touch(gv, new((float)xy[1], (float)xy[2]), new((float)xy[3], (float)xy[4])); break;
                case "type" when T() is InputView iv: iv.Text = w.Length > 2 ? w[2] : ""; break;
                case "enter" when T() is Entry en: en.SendCompleted(); break; // the keyboard's "done" key
                case "type" when T() is Dialog d: d.Input = w.Length > 2 ? w[2] : ""; break;
                case "type" when T() is Slider sl: sl.Value = double.Parse(w[2], System.Globalization.CultureInfo.InvariantCulture); break;
                case "toggle" when T() is Switch s: s.IsToggled = !s.IsToggled; break;
                case "toggle" when T() is CheckBox c: c.IsChecked = !c.IsChecked; break;
                case "pick" when T() is Picker p: p.SelectedIndex = int.Parse(w[2]); break;
                case "maphold": var h = Num(); MapLines.Hold(h[0], h[1]); break;
                case "mapdrag": var to = Num(); MapLines.Drag(T(), to[1], to[2]); break;
                case "back": Back(); break;
                case "go": Await(Shell.Current.GoToAsync(w[1])); break;
                case "gps": var g = Num(); HeadlessPlatform.Gps(g[0], g[1], g.Length > 2 ? g[2] : null, g.Length > 3 ? g[3] : null); break;
                case "accel": var a = Num(); HeadlessPlatform.Accel(a[0], a[1], a[2]); break;
                case "gyro": var r = Num(); HeadlessPlatform.Gyro(r[0], r[1], r[2]); break;
                default: Console.WriteLine("? no such command for that line"); break;
            }
        }
        catch (Exception e) { Console.WriteLine($"? {e.GetType().Name}: {e.Message}"); }
        return true;
    }

    static void Await(Task t) => t.ContinueWith(r => Console.WriteLine($"! {r.Exception!.GetBaseException().Message}"), TaskContinuationOptions.OnlyOnFaulted);

    void Tap(object t)
    {
        switch (t)
        {
            case Action a: a(); break;
            case Button b: b.SendClicked(); break;
            case ImageButton ib: ((IButton)ib).Clicked(); break;
            case RadioButton r: r.IsChecked = true; break;
            case Switch s: s.IsToggled = !s.IsToggled; break;
            case CheckBox c: c.IsChecked = !c.IsChecked; break;
            case ValueTuple<ItemsView, object>(SelectableItemsView { SelectionMode: SelectionMode.Multiple } s, var item): s.SelectedItems.Add(item); break;
            case ValueTuple<ItemsView, object>(SelectableItemsView s, var item): s.SelectedItem = item; break;
            case View v when v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } g:
                // TapGestureRecognizer.SendTapped is internal: the platform's touch code calls it.
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(g, [v, null]);
                break;
            default: Console.WriteLine("? nothing to tap there"); break;
        }
    }

    /// <summary>A finger down at one point, moved to another a few dips a step, lifted there: the platform's touch events.</summary>
    static void Touch(GraphicsView g, PointF from, PointF to)
    {
        IGraphicsView v = g;
        var size = Laid(g);
        v.StartInteraction([from]);
        var steps = (int)Math.Ceiling(from.Distance(to) / 4);
        for (var i = 1; i <= steps; i++) v.DragInteraction([new(from.X + (to.X - from.X) * i / steps, from.Y + (to.Y - from.Y) * i / steps)]);
        v.EndInteraction([to], to.X >= 0 && to.Y >= 0 && to.X <= size.Width && to.Y <= size.Height);
    }

    /// <summary>No screen lays the page out here: a canvas gets the size it asks for, else a phone screen's width.</summary>
    static Size Laid(GraphicsView g)
    {
        if (g.Width <= 0)
        {
            var s = new Size(g.WidthRequest > 0 ? g.WidthRequest : 400, g.HeightRequest > 0 ? g.HeightRequest : 400);
            g.Frame = new Rect(Point.Zero, s);
        }
        return new(g.Width, g.Height);
    }

    /// <summary>A canvas line: its size, the texts it draws and how many shapes of each colour.</summary>
    static string Canvas(GraphicsView g)
    {
        var size = Laid(g);
        var sketch = DispatchProxy.Create<ICanvas, Sketch>();
        try { g.Drawable?.Draw(sketch, new RectF(0, 0, (float)size.Width, (float)size.Height)); } catch { } // what was drawn before a fault still shows
        return $"canvas {size.Width:0}x{size.Height:0}: {string.Join(", ", ((Sketch)sketch).Told())}";
    }

    void Back()
    {
        // The platform's back button: a dialog cancels; the page may take it; else the modal or the Shell stack pops.
        if (HeadlessPlatform.Dialogs.LastOrDefault() is { } d) { d.Choose(d.Buttons.Length - 1); return; }
        var nav = window.Page!.Navigation;
        if (nav.ModalStack.LastOrDefault() is { } modal) { if (!modal.SendBackButtonPressed()) Await(nav.PopModalAsync()); }
        else if (!window.Page.SendBackButtonPressed()) Console.WriteLine("? at the root");
    }
}

/// <summary>A canvas that draws nothing and tells what it was asked to draw.</summary>
public class Sketch : DispatchProxy
{
    readonly Dictionary<string, int> _shapes = new();
    readonly List<string> _texts = new();
    Color? _fill, _stroke;

    public IEnumerable<string> Told() => _texts.Select(t => $"\"{t}\"").Concat(_shapes.Select(s => $"{s.Key} x{s.Value}"));

    protected override object? Invoke(MethodInfo? m, object?[]? a)
    {
        switch (m!.Name)
        {
            case "set_FillColor": _fill = (Color?)a![0]; break;
            case "set_StrokeColor": _stroke = (Color?)a![0]; break;
            case "DrawString": _texts.Add((string)a![0]!); break;
            case var n when n.StartsWith("Fill") || n.StartsWith("Draw"):
                var k = $"{n} {(n.StartsWith("Fill") ? _fill : _stroke)?.ToArgbHex()}";
                _shapes[k] = _shapes.GetValueOrDefault(k) + 1;
                break;
        }
        return m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null;
    }
}
