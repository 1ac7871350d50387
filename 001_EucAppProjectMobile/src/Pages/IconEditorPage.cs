/*
 * A MAUI page lets the user paint a 24×24 pixel icon from a color palette plus an eraser, shows it
 * on a dark and a light preview, and sends it for a price: as the user's own icon, or as a clan
 * emblem when a clan id is given. Canvas touches are mapped to cells of the shared _cells array.
 * Each change to the cells ends in Redraw, which encodes them with IconPixels, checks the result
 * and enables sending only when the check is "ok" and no send is running. Sending loads the
 * wallet, asks for payment confirmation, calls the API and goes back on success.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Свой рисунок иконки: холст 24×24, строку пикселей собирает и проверяет
/// IconPixels. Холст — штатный GraphicsView MAUI.
/// </summary>
public sealed class IconEditorPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly int _price;
    /// <summary>
    /// Painted colors as hex strings, null for an empty cell; PaintAt indexes it row by row as y *
    /// 24 + x.
    /// </summary>
    private readonly string[] _cells;
    private readonly GraphicsView _canvas;
    private readonly GraphicsView _preview;
    private readonly GraphicsView _previewLight;
    private readonly Label _check;
    private readonly Button _send;
    private readonly HorizontalStackLayout _paintRow1;
    private readonly HorizontalStackLayout _paintRow2;
    /// <summary>
    /// Current paint hex, or null when the eraser is selected.
    /// </summary>
    private string? _paint;
    private readonly List<Border> _paintCells = [];
    /// <summary>
    /// Set while a send is running; it stops a second send and keeps the send button disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// When set, the drawing goes to the clan emblem call and dialogs use the clan title.
    /// </summary>
    private readonly Guid? _clan;

    public IconEditorPage(ApiClient api, int price)
        : this(api, price, null)
    {
    }

    public IconEditorPage(ApiClient api, int price, Guid? clanId)
    {
        _api = api;
        _price = price;
        _clan = clanId;
        _cells = new string[IconPixels.Cells];
        Title = Title0;
        Background = Ui.Paper;

        Microsoft.Maui.Controls.Label? note = Ui.Note(L.T("icon_editor.note"));
        Grid board = PixelCanvas.Board(out _canvas, 22);
        _canvas.WidthRequest = 360;
        _canvas.HeightRequest = 360;
        // Штатные события MAUI.
        _canvas.HorizontalOptions = LayoutOptions.Center;
        _canvas.StartInteraction += OnCanvasStart;
        _canvas.DragInteraction += OnCanvasDrag;

        _preview = PixelCanvas.OnPlate(Ui.Ink, 26);
        _previewLight = PixelCanvas.OnPlate(Ui.Paper, 26);
        PixelCanvas.Show(_cells, _canvas, _preview, _previewLight);
        Grid previews = new()
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            Children =
            {
                new VerticalStackLayout { Spacing = 6, Children = { Ui.Note(L.T("icon_editor.on_dark")), _preview } },
                new VerticalStackLayout { Spacing = 6, Children = { Ui.Note(L.T("icon_editor.on_light")), _previewLight } },
            },
        };
        // Only the second preview needs a column set; the first stays in column 0 by default.
        previews.SetColumn(previews.Children[1], 1);

        _paintRow1 = new HorizontalStackLayout { Spacing = 8 };
        foreach (string hex in IconPixels.PaintRow1)
            _paintRow1.Add(PaintCell(hex));
        _paintRow2 = new HorizontalStackLayout { Spacing = 8 };
        foreach (string hex in IconPixels.PaintRow2)
            _paintRow2.Add(PaintCell(hex));
        // The eraser cell goes last in the second row.
        _paintRow2.Add(PaintCell(null));
        // The first color of row one is preselected, and MarkPaint outlines it.
        _paint = IconPixels.PaintRow1[0];
        MarkPaint();

        Button clear = Ui.Link(L.T("icon_editor.clear"));
        clear.Clicked += OnClearClicked;

        _check = new Label { FontSize = 13 };
        Ui.Tip(_check, L.Book.Get("icon_editor.check_help"));

        _send = Ui.Button(PriceText.WithPrice(
            L.Book.Format(L.T("icon_editor.send_for"), new Dictionary<string, string?> { ["price"] = L.N("wallet.coins.n", price) }), price));
        _send.Clicked += OnSendClicked;

        Content = new Ui.Screen(
            note!,
            board,
            previews,
            _paintRow1,
            _paintRow2,
            clear,
            _check,
            _send);
        // Sets the initial check text and the send state for the empty board.
        Redraw();
    }

    /// <summary>
    /// Passed to WalletPay.ConfirmAsync when payment is confirmed.
    /// </summary>
    public bool PayLater { get; init; }

    public static string Title0 => L.T("icon_editor.title");
    public static string ClanTitle => L.T("icon_editor.clan_title");
    private string Title1 => _clan is Guid ? ClanTitle : Title0;

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Сторону доски задаёт размер окна, кратно 24.
        if (width <= 0)
            return;
        // Example: width 400 and height 700 give min(368, min(360, 315)) = 315, and Floor(315 /
        // 24) * 24 = 312.
        double side = Math.Floor(Math.Min(width - 32, Math.Min(360, height * 0.45)) / 24) * 24;
        // Size requests are only reassigned when they differ by more than half a dip.
        if (side > 0 && Math.Abs(_canvas.WidthRequest - side) > 0.5)
        {
            _canvas.WidthRequest = side;
            _canvas.HeightRequest = side;
        }
    }

    /// <summary>
    /// Ячейка палитры: хекс, или резинка (null).
    /// </summary>
    private View PaintCell(string? hex)
    {
        Border b = new()
        {
            WidthRequest = 34,
            HeightRequest = 34,
            BackgroundColor = hex == null ? Ui.Surface : Color.FromArgb(hex),
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Stroke = Ui.Edge,
            StrokeThickness = 1,
            Content = hex == null
                ? new Label { Text = "✕", TextColor = Ui.Soft, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center }
                : null,
        };
        // ClassId keeps the hex, or empty for the eraser, so MarkPaint can match this border to
        // the current paint.
        b.ClassId = hex ?? "";
        TapGestureRecognizer tap = new();
        tap.Tapped += (_, _) =>
        {
            _paint = hex;
            MarkPaint();
        };
        b.GestureRecognizers.Add(tap);
        SemanticProperties.SetDescription(b, hex == null
            ? L.T("icon_editor.eraser")
            : L.F("icon_editor.paint", hex));
        _paintCells.Add(b);
        return b;
    }

    private void MarkPaint()
    {
        // Толстая обводка — у выбранной краски.
        foreach (Border b in _paintCells)
        {
            // An empty ClassId is mapped back to null so the eraser cell matches when _paint is
            // null.
            bool now = (b.ClassId.Length == 0 ? null : b.ClassId) == _paint;
            b.Stroke = now ? Ui.Ink : Ui.Edge;
            b.StrokeThickness = now ? 3 : 1;
        }
    }

    /// <summary>Точки касания (в дипах) — в ячейку 24×24. Проведённая линия — DragInteraction.</summary>
    private void PaintAt(PointF[] touches)
    {
        if (touches.Length == 0 || _canvas.Width <= 0)
            return;
        // Cell size comes from the rendered width; at 312 dips each cell is 13, so a touch at (40,
        // 27) lands on x 3, y 2, index 51.
        double cell = _canvas.Width / 24;
        bool changed = false;
        foreach (PointF p in touches)
        {
            int x = (int)(p.X / cell);
            int y = (int)(p.Y / cell);
            if (x < 0 || y < 0 || x >= 24 || y >= 24)
                continue;
            int i = y * 24 + x;
            // A cell that already holds the paint is skipped, so it does not count as a change.
            if (_cells[i] == _paint)
                continue;
            // Новая краска сверх восьми цветов не ложится.
            if (_paint is { } stroke
                && !_cells.Contains(stroke)
                && _cells.Where(static v => v is not null).Distinct().Count() >= 8)
            {
                // This message stays until the next Redraw overwrites the check text.
                _check.Text = IconPixels.CheckText("colors", L.Book);
                return;
            }
            _cells[i] = _paint;
            changed = true;
        }
        if (changed)
            Redraw();
    }

    private void Redraw()
    {
        MarkPaint();
        _canvas.Invalidate();
        _preview.Invalidate();
        _previewLight.Invalidate();
        string pix = IconPixels.Encode(_cells);
        string check = IconPixels.Check(pix);
        _check.Text = IconPixels.CheckText(check, L.Book);
        _check.TextColor = check == "ok" ? Ui.OkText : Ui.Muted;
        // Sending is allowed only when the check passes and no send is running.
        _send.IsEnabled = check == "ok" && !_busy;
    }

    /// <summary>Оплата через окно кошелька, затем отправка рисунка: свой значок
    /// или эмблема клана.</summary>
    private async Task SendAsync()
    {
        string pix = IconPixels.Encode(_cells);
        // The state is checked again because the cells may have changed after the button was
        // enabled.
        if (_busy || IconPixels.Check(pix) != "ok") return;
        WalletDto? w = await _api.GetWalletAsync();
        if (w is null)
        {
            await DisplayAlertAsync(Title1, WalletRules.FailText(L.Book), L.T("common.got_it"));
            return;
        }
        var ch = await WalletPay.ConfirmAsync(this, w, Title1, _price, PayLater);
        // _busy is checked again after the awaited dialogs, since another tap may have started a
        // send meanwhile.
        if (!ch.Go || _busy) return;
        _busy = true;
        _send.IsEnabled = false;
        // Both API replies are reduced to (Status, Text); r is null when the call returned
        // nothing.
        try
        {
            (string Status, string Text)? r = _clan is Guid c
                ? await _api.ClanEmblemCustomAsync(c, pix, ch.StoneList, _price, ch.Exact) is { } ce
                    ? (ce.Status, ce.Text) : null
                : await _api.SendCustomIconAsync(pix, ch.StoneList, _price, ch.Exact) is { } wp
                    ? (wp.Status, wp.Text) : null;
            AppLog.Info("LOOKS", (_clan is null ? "значки" : "эмблема клана") + ": свой рисунок — " + (r?.Status ?? "нет связи"));
            // The reply text is shown when it is not empty; otherwise the wallet failure text is
            // shown.
            await DisplayAlertAsync(Title1, r is { Text.Length: > 0 } rr ? rr.Text : WalletRules.FailText(L.Book), L.T("common.got_it"));
            // The page closes only on "ok", so after a failure the drawing stays for another try.
            if (r?.Status == "ok") await Controls.Nav.Back(Navigation, this);
        }
        finally
        {
            // The finally block clears _busy on every path, and Redraw sets the send button from
            // the check again.
            _busy = false;
            Redraw();
        }
    }

    private void OnCanvasStart(object? sender, TouchEventArgs e)
    {
        // Both the first touch and the drag run the same painting, so a tap paints one cell and a
        // drag paints a line.
        PaintAt(e.Touches);
    }

    private void OnCanvasDrag(object? sender, TouchEventArgs e)
    {
        PaintAt(e.Touches);
    }

    /// <summary>
    /// An async void handler, so exceptions from SendAsync are caught here and logged by type name
    /// only.
    /// </summary>
    private async void OnSendClicked(object? sender, EventArgs e)
    {
        try
        {
            await SendAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("LOOKS", "значки: отправить: " + ex.GetType().Name);
        }
    }

    private void OnClearClicked(object? sender, EventArgs e)
    {
        // Every cell becomes null, meaning empty; the selected paint stays as it was.
        Array.Clear(_cells);
        Redraw();
    }
}
