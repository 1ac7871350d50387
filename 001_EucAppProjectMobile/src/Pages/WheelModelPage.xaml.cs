/*
 * Shows one wheel model's details. Each time the page appears it loads the model from the API,
 * then fills the header, release line and summary. Up to four headline specs go into tiles in a
 * two-column grid, and all other specs are listed as rows. Photos are rebuilt on every load, as a
 * single image or as a carousel with a caption, and tapping the card opens a full-screen viewer at
 * the current photo. Edit uses the _detail kept by the last successful load, the photo viewer uses
 * _photos and _curPhoto, and the edit button's visibility comes from the API role check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages
{
    public partial class WheelModelPage : ContentPage
    {
        /// <summary>
        /// Specs with these keys are shown as hero tiles and left out of the row list, even when a
        /// tile is hidden because its value is blank.
        /// </summary>
        private static readonly string[] HeroKeys = new[] { "max_speed_kmh", "range_km", "motor_power_w", "battery_wh" };

        private readonly ApiClient _api;
        private readonly Guid _modelId;
        /// <summary>
        /// Bound once in the constructor as SpecsHost's items source, so Reload clears and refills
        /// this same instance instead of replacing it.
        /// </summary>
        private readonly ObservableCollection<WheelSpecRow> _specs = new ObservableCollection<WheelSpecRow>();
        /// <summary>
        /// Set while a community request is running, so a second tap on Discuss returns at once.
        /// </summary>
        private bool _opening;
        /// <summary>
        /// Stays null until a load succeeds, and OnEditClicked does nothing while it is null.
        /// </summary>
        private WheelModelDetailDto? _detail;
        private IReadOnlyList<WheelPhotoDto> _photos = Array.Empty<WheelPhotoDto>();
        private Label? _photoCaption;
        /// <summary>
        /// Index of the photo on screen; SetCaption keeps it in range and the tap handler passes it
        /// to the full-screen viewer.
        /// </summary>
        private int _curPhoto;

        public WheelModelPage(ApiClient api, Guid modelId, string modelName)
        {
            InitializeComponent();
            _api = api;
            _modelId = modelId;
            TitleLabel.Text = modelName;
            NameLabel.Text = modelName;
            BindableLayout.SetItemsSource(SpecsHost, _specs);
            // The last crumb has no action; the earlier ones go home, go to the section, or pop
            // this page.
            Crumbs.SetPath(new (string, Func<Task>?)[]
            {
                (L.T("tab.home"), () => Nav.GoHome(Navigation)),
                (L.T("tab.people"), () => Nav.GoToSection(Navigation)),
                (L.T("wheel.models.title"), () => Navigation.PopAsync()),
                (modelName, null)
            });
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Content is loaded before the role check, so the edit button's visibility is set only
            // after Reload finishes.
            await Reload();
            try
            {
                EditButton.IsVisible = await _api.EnsureRoleAsync();
            }
            catch
            {
                // Any failure of the role check hides the edit button.
                EditButton.IsVisible = false;
            }
        }

        private async Task Reload()
        {
            SetBusy(true);
            DetailScroll.IsVisible = false;
            ErrorLabel.IsVisible = false;
            // Yields once so the busy state and hidden content can be applied before the network
            // request starts.
            await Task.Yield();

            var detail = await _api.GetWheelModelAsync(_modelId);
            // A null result counts as a failed load: the spinner stops, the detail view stays
            // hidden and only the error label shows.
            if (detail == null)
            {
                SetBusy(false);
                ErrorLabel.IsVisible = true;
                return;
            }

            _detail = detail;
            NameLabel.Text = detail.Name;
            TitleLabel.Text = detail.Name;

            // A full release date wins over ReleaseYear; for example, a date in 2021 with
            // ReleaseYear 2020 shows 2021.
            int? year = detail.ReleaseDate.HasValue ? detail.ReleaseDate.Value.Year : detail.ReleaseYear;
            SubLabel.Text = year.HasValue
                ? detail.ManufacturerName + " · " + L.F("wheel.models.release", year.Value.ToString())
                : detail.ManufacturerName;

            SummaryLabel.Text = detail.Summary ?? "";
            SummaryLabel.IsVisible = !string.IsNullOrWhiteSpace(detail.Summary);

            ShowPhotos(detail);

            var byKey = new Dictionary<string, WheelSpecDto>();
            foreach (var spec in detail.Specs)
                byKey[spec.SpecKey] = spec;

            bool hasSpeed = SetTile(TileSpeed, TileSpeedVal, byKey, "max_speed_kmh");
            bool hasRange = SetTile(TileRange, TileRangeVal, byKey, "range_km");
            bool hasMotor = SetTile(TileMotor, TileMotorVal, byKey, "motor_power_w");
            bool hasBattery = SetTile(TileBattery, TileBatteryVal, byKey, "battery_wh");

            var tiles = new (bool Shown, View Tile)[]
            {
                (hasSpeed, TileSpeed),
                (hasRange, TileRange),
                (hasMotor, TileMotor),
                (hasBattery, TileBattery)
            };
            // Visible tiles are packed in order; with only speed and battery present, speed goes
            // to row 0 column 0 and battery to row 0 column 1, and the hidden tiles keep their old
            // cells.
            int shown = 0;
            foreach (var (visible, tile) in tiles)
            {
                if (!visible)
                    continue;
                Grid.SetColumn(tile, shown % 2);
                Grid.SetRow(tile, shown / 2);
                shown++;
            }
            bool hasHero = shown > 0;
            HeroGrid.IsVisible = hasHero;

            var rest = new List<WheelSpecDto>();
            foreach (var spec in detail.Specs)
            {
                if (Array.IndexOf(HeroKeys, spec.SpecKey) < 0)
                    rest.Add(spec);
            }

            _specs.Clear();
            for (int i = 0; i < rest.Count; i++)
            {
                var spec = rest[i];
                string value = string.IsNullOrWhiteSpace(spec.Unit) ? spec.Value : spec.Value + " " + spec.Unit;
                // The flag is true for every row but the last, so three rows get true, true,
                // false.
                _specs.Add(new WheelSpecRow(spec.Label, value, i < rest.Count - 1));
            }

            bool hasRest = rest.Count > 0;
            SpecsCard.IsVisible = hasRest;
            bool anySpecs = hasHero | hasRest;
            SpecsHeader.IsVisible = anySpecs;
            NoSpecsLabel.IsVisible = !anySpecs;

            SetBusy(false);
            DetailScroll.IsVisible = true;
        }

        /// <summary>
        /// Returns whether the tile is shown; a missing key or blank value hides it, otherwise the
        /// trimmed value is a large accent span followed by the unit as a smaller muted span.
        /// </summary>
        private bool SetTile(Border tile, Label valueLabel, Dictionary<string, WheelSpecDto> byKey, string key)
        {
            if (!byKey.TryGetValue(key, out var spec) || string.IsNullOrWhiteSpace(spec.Value))
            {
                tile.IsVisible = false;
                return false;
            }

            var text = new FormattedString();
            text.Spans.Add(new Span
            {
                Text = spec.Value.Trim(),
                TextColor = ResColor("Accent", Ui.Accent),
                FontSize = 26,
                FontAttributes = FontAttributes.Bold
            });
            if (!string.IsNullOrWhiteSpace(spec.Unit))
            {
                text.Spans.Add(new Span
                {
                    Text = " " + spec.Unit.Trim(),
                    TextColor = ResColor("TextMuted", Ui.Muted),
                    FontSize = 13,
                    FontAttributes = FontAttributes.Bold
                });
            }
            valueLabel.FormattedText = text;
            tile.IsVisible = true;
            return true;
        }

        /// <summary>
        /// Falls back when there is no current application, the key is missing, or the resource is
        /// not a Color.
        /// </summary>
        private static Color ResColor(string key, Color fallback)
        {
            var resources = Application.Current?.Resources;
            if (resources != null && resources.TryGetValue(key, out var value) && value is Color color)
                return color;
            return fallback;
        }

        /// <summary>
        /// The flag and the disabled button are both reset in finally, so an early return or an
        /// exception leaves Discuss usable again.
        /// </summary>
        private async void OnDiscussClicked(object sender, EventArgs e)
        {
            if (_opening)
                return;
            _opening = true;
            DiscussButton.IsEnabled = false;
            try
            {
                var community = await _api.EnsureWheelCommunityAsync(_modelId);
                if (community == null)
                {
                    // A null community means the request did not produce one, so the user gets an
                    // alert and nothing is opened.
                    await DisplayAlert(L.T("wheel.model.discuss_title"), L.T("wheel.model.discuss_failed"), L.T("common.ok_latin"));
                    return;
                }
                await Nav.Push(Navigation, new CommunityChatPage(_api, community, null), true);
            }
            finally
            {
                _opening = false;
                DiscussButton.IsEnabled = true;
            }
        }

        private async void OnEditClicked(object sender, EventArgs e)
        {
            if (_detail == null)
                return;
            await Nav.Push(Navigation, new WheelModelEditPage(_api, _detail), true);
        }

        private async void OnRefreshClicked(object sender, EventArgs e)
        {
            await Reload();
        }

        private async void OnBackClicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        private void SetBusy(bool busy)
        {
            Busy.IsVisible = busy;
            Busy.IsRunning = busy;
        }

        private void ShowPhotos(WheelModelDetailDto detail)
        {
            _photos = WheelGallery.Order(detail.PhotoUrl, detail.Photos);

            // PhotoImage is reused across reloads, so it is detached from any previous stack
            // first, because a view can only have one parent.
            if (PhotoImage.Parent is Layout parentLayout)
                parentLayout.Remove(PhotoImage);
            PhotoCard.Content = null;
            _photoCaption = null;
            _curPhoto = 0;

            // With no photos the image goes back into the card as its content and the card is
            // hidden.
            if (_photos.Count == 0)
            {
                PhotoCard.Content = PhotoImage;
                PhotoCard.IsVisible = false;
                return;
            }

            var stack = new VerticalStackLayout { Spacing = 0 };
            _photoCaption = new Label
            {
                FontSize = 11,
                TextColor = Ui.Muted,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(8, 0, 8, 6)
            };

            if (_photos.Count == 1)
            {
                PhotoImage.Source = _photos[0].Url;
                stack.Add(PhotoImage);
            }
            else
            {
                var carousel = new CarouselView
                {
                    HeightRequest = 210,
                    Loop = false,
                    ItemsSource = _photos,
                    ItemTemplate = new DataTemplate(() =>
                    {
                        var image = new Image { Aspect = Aspect.AspectFit, HeightRequest = 210 };
                        image.SetBinding(Image.SourceProperty, "Url");
                        return image;
                    })
                };
                var indicators = new IndicatorView
                {
                    IndicatorColor = Ui.Chevron,
                    SelectedIndicatorColor = Ui.Accent,
                    IndicatorSize = 7,
                    HorizontalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0, 4, 0, 2)
                };
                carousel.IndicatorView = indicators;
                // Moving the carousel updates both the caption text and _curPhoto.
                carousel.PositionChanged += (_, e) => SetCaption(e.CurrentPosition);
                stack.Add(carousel);
                stack.Add(indicators);
            }

            stack.Add(_photoCaption);
            PhotoCard.Content = stack;
            SetCaption(0);
            // Visibility is decided from the first photo's text only and is not changed when the
            // carousel moves.
            _photoCaption.IsVisible = _photoCaption.Text.Length > 0;

            // Cleared first so repeated reloads do not add more tap handlers, each of which would
            // open its own viewer.
            PhotoCard.GestureRecognizers.Clear();
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) =>
            {
                try
                {
                    await Navigation.PushModalAsync(new WheelPhotoViewerPage(_photos, _curPhoto));
                }
                catch (Exception ex)
                {
                    // Only the exception's type name is logged; the page stays as it was.
                    AppLog.Warn("NAV", "фото модели во весь экран: " + ex.GetType().Name, null);
                }
            };
            PhotoCard.GestureRecognizers.Add(tap);
            // The accessibility description includes the number of photos.
            SemanticProperties.SetDescription(PhotoCard, L.F("wheel.model.photo_sem", _photos.Count));
            PhotoCard.IsVisible = true;
        }

        private void SetCaption(int index)
        {
            // Clamped before the null check; with 3 photos, 5 becomes 2 and -1 becomes 0, and with
            // no photos Math.Max keeps the upper bound at 0.
            _curPhoto = Math.Clamp(index, 0, Math.Max(0, _photos.Count - 1));
            if (_photoCaption == null || _photos.Count == 0)
                return;

            string caption = WheelGallery.Caption(_photos[_curPhoto]);
            // The counter appears only with more than one photo, and the " · " separator is added
            // only when the caption is not empty.
            string counter = _photos.Count > 1
                ? L.F("platform.ble.of", _curPhoto + 1, _photos.Count) + (caption.Length > 0 ? " · " : "")
                : "";
            _photoCaption.Text = counter + caption;
        }
    }
}
