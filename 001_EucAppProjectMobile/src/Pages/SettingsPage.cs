using System.Threading.Channels;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.StyleSheets;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace EucAppProject.Mobile.Pages;

// [XamlFilePath("Pages\\SettingsPage.xaml")]: the XAML source generator writes this attribute itself.
[XamlCompilation(XamlCompilationOptions.Skip)]
public partial class SettingsPage : ContentPage
{
#if TWIN
    // twin: the built copy is in SettingsPage.xaml.cs
    void BuildLangRow()
    {
        // Both views must exist before the row can be built, so a call that comes earlier does
        // nothing.
        if (_langLabel == null || _langRowGrid == null)
            return;

        var langs = new List<(string Code, string Name)>
        {
            ("de", Str("Lang_GermanSelf", "Deutsch")),
            ("en", Str("Lang_EnglishSelf", "English")),
            ("it", Str("Lang_ItalianSelf", "Italiano")),
            ("fr", Str("Lang_FrenchSelf", "Français")),
            ("es", Str("Lang_SpanishSelf", "Español")),
            ("nl", Str("Lang_DutchSelf", "Nederlands"))
        };
        // A code not in the list makes FirstOrDefault return a default tuple whose Name is null,
        // so the label shows the raw code instead.
        _langLabel.Text = langs.FirstOrDefault(x => x.Code == _langPick).Name ?? _langPick;
        // Clear first so that each rebuild replaces the chips instead of adding more.
        _langRowGrid.Children.Clear();
        int n = _langRowGrid.ColumnDefinitions.Count;
        for (int i = 0; i < langs.Count; i++)
        {
            var loc = langs[i];
            var chip = new Border
            {
                Padding = new Thickness(12, 8),
                Margin = new Thickness(0, 4, 6, 4),
                BackgroundColor = loc.Code == _langPick ? Color.FromArgb("#1a7a48") : Color.FromArgb("#2a2a2a"),
                Stroke = Colors.Transparent,
                StrokeShape = new RoundRectangle { CornerRadius = 6 },
                Content = new Label { Text = loc.Name, TextColor = Colors.White, FontSize = 13 },
                GestureRecognizers = { new TapGestureRecognizer { Command = new Command(() => {
                    _langPick = loc.Code;
                    // A full rebuild moves the highlight to the newly picked chip and updates the
                    // label.
                    BuildLangRow();
                })
                } }
            };
            _langRowGrid.Children.Add(chip);
            // Chips fill the grid row by row. With 4 columns, chip 5 (i = 5) goes to column 1, row
            // 1.
            Grid.SetColumn(chip, i % n);
            Grid.SetRow(chip, i / n);
        }
    }
#endif
}
