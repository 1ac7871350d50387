using EucAppProject.Mobile.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace EucAppProject.Mobile.Controls;

/// <summary>
/// «Тонкая настройка» — свёрнутый блок под главной функцией экрана: заголовок с иконкой,
/// подписью и шевроном. По тапу раскрывается содержимое <see cref="Body"/>.
///
/// <c>[ContentProperty]</c> — блок пишется одним элементом:
/// <code>&lt;fine:FineTune Title="Уровни" Icon="chart"&gt; ... &lt;/fine:FineTune&gt;</code>
/// </summary>
[ContentProperty(nameof(Body))]
public sealed class FineTune : ContentView
{
    public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(FineTune),
        null, propertyChanged: (b, _, n) => {
            // Runs on every Title change, so the header's screen-reader description always matches
            // the text shown; a null Title falls back to the localized default.
            var f = (FineTune)b;
            f._title.Text = n as string ?? L.T("control.fine_tune.title");
            SemanticProperties.SetDescription(f._header, f._title.Text);
        });

    /// <summary>
    /// Название раздела для записи в журнал о раскрытии/свёртывании — отдельно от Title.
    /// Если не задано, берётся Title.
    /// </summary>
    public static readonly BindableProperty LogTitleProperty = BindableProperty.Create(nameof(LogTitle), typeof(string), typeof(FineTune), null);

    /// <summary>
    /// Sub starts as an empty string, so the subtitle label stays hidden until a non-empty text is
    /// set.
    /// </summary>
    public static readonly BindableProperty SubProperty = BindableProperty.Create(nameof(Sub), typeof(string), typeof(FineTune), "",
        propertyChanged: (b, _, n) => ((FineTune)b).ShowSub(n as string));

    /// <summary>
    /// Each change builds a new icon; a null name falls back to "sliders", the same icon the
    /// constructor puts in place.
    /// </summary>
    public static readonly BindableProperty IconProperty = BindableProperty.Create(nameof(Icon), typeof(string), typeof(FineTune), "sliders",
        propertyChanged: (b, _, n) => ((FineTune)b)._icon.Content = new LineIcon(n as string ?? "sliders", Ui.Soft, 22, 1.8) { InputTransparent = true });

    /// <summary>Содержимое раскрываемого блока — по умолчанию свёрнуто.</summary>
    public static readonly BindableProperty BodyProperty = BindableProperty.Create(nameof(Body), typeof(View), typeof(FineTune),
        propertyChanged: (b, _, n) => ((FineTune)b)._host.Content = n as View);

    // Заголовок — лейблы и иконка InputTransparent: вся строка — одно нажатие, своё у каждого
    // дочернего значило бы, что шеврон и подпись каждый по-своему, а не один блок.
    private readonly Label _title, _sub;
    private readonly Border _header;
    private readonly LineIcon _chevron;
    private readonly ContentView _icon, _host;

    /// <summary>
    /// The getter never returns null: an unset Title reads as the localized default, matching what
    /// the label shows.
    /// </summary>
    public string Title { get => (string?)GetValue(TitleProperty) ?? L.T("control.fine_tune.title"); set => SetValue(TitleProperty, value); }
    public string? LogTitle { get => (string?)GetValue(LogTitleProperty); set => SetValue(LogTitleProperty, value); }
    public string Sub { get => (string)GetValue(SubProperty); set => SetValue(SubProperty, value); }
    public string Icon { get => (string)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public View? Body { get => (View?)GetValue(BodyProperty); set => SetValue(BodyProperty, value); }
    /// <summary>Раскрыт ли блок.</summary>
    public bool IsOpen => _host.IsVisible;

    public FineTune()
    {
        _icon = new ContentView { InputTransparent = true, VerticalOptions = LayoutOptions.Center,
            Content = new LineIcon("sliders", Ui.Soft, 22, 1.8) { InputTransparent = true } };

        // The body starts hidden, and IsOpen reads this visibility, so the block always opens
        // collapsed.
        _host = new ContentView { IsVisible = false, Padding = new Thickness(0, 12, 0, 0) };

        _title = new() { Text = L.T("control.fine_tune.title"), TextColor = Ui.Ink, FontSize = 16, InputTransparent = true };
        _sub = new() { TextColor = Ui.Muted, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false, InputTransparent = true };
        var text = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
        text.Add(_title);
        text.Add(_sub);

        _chevron = new("chevron", Ui.Chevron, 18, 1.8) { InputTransparent = true };

        var row = new Grid { ColumnSpacing = 14 };
        row.Padding = new(14, 10, 10, 10);
        row.MinimumHeightRequest = 58;
        row.ColumnDefinitions.Add(new(GridLength.Auto));
        row.ColumnDefinitions.Add(new(GridLength.Star));
        row.ColumnDefinitions.Add(new(GridLength.Auto));
        Grid.SetColumn(_icon, 0); row.Add(_icon);
        Grid.SetColumn(text, 1); row.Add(text);
        Grid.SetColumn(_chevron, 2); row.Add(_chevron);

        // Заголовок — обычная карточка, как у остальных строк.
        var header = Ui.Card(row);
        // The tap sits on the whole header card; the children are InputTransparent so any point of
        // the row toggles the block.
        header.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Toggle()) });
        _header = header;
        // Set before any Title arrives, so the header is never read out without a description.
        SemanticProperties.SetDescription(header, L.T("control.fine_tune.title"));

        var column = new VerticalStackLayout { Spacing = 0 };
        column.Add(header);
        column.Add(_host);
        Content = column;
    }

    private void ShowSub(string? text)
    {
        _sub.Text = text ?? "";
        _sub.IsVisible = !string.IsNullOrEmpty(text);
    }

    /// <summary>Раскрыть/свернуть — и сам шеврон поворачивается: без этого раскрытое и закрытое выглядели одинаково.</summary>
    public void Toggle()
    {
        // Visibility of the host is the only open/closed state; the chevron rotation and IsOpen
        // both follow from it.
        bool open = !_host.IsVisible;
        _host.IsVisible = open;
        _chevron.Rotation = open ? 90 : 0;
        // С названием раздела: само по себе «свёрнуто» в журнале ничего не сказало бы.
        AppLog.Info("SET", (LogTitle ?? (string?)GetValue(TitleProperty) ?? EucAppProject.Shared.LangBook.Ru.T("control.fine_tune.title")) + ": " + (open ? "раскрыто" : "свёрнуто"));
    }
}
