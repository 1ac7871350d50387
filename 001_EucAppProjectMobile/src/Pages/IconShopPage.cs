/*
 * A screen for choosing the user's icon. It shows the active icon, lets the user switch between
 * owned icons, buy catalog icons, and request or cancel a custom drawing. The constructor builds
 * the fixed layout once. Each time the page appears, LoadAsync fetches the icon state and the
 * wallet, then Show rebuilds the parts that change. UseAsync, BuyAsync and CancelAsync each set
 * the shared _busy flag, call the API, report the result and reload through LoadAsync, so the
 * screen always reflects server state. LooksTexts builds the coin-related text tails for pending,
 * rejected and cancelled requests.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

    public sealed class IconShopPage : ContentPage
    {
        private readonly ApiClient _api;
        private readonly Label _status;
        private readonly VerticalStackLayout _content;
        /// <summary>
        /// Last state that loaded successfully. It stays null until the first load succeeds. While
        /// null, LoadAsync shows the loading text, and BuyAsync and OpenEditorAsync do nothing.
        /// </summary>
        private LookIconsDto? _state;
        /// <summary>
        /// Cached wallet used by the purchase dialog. BuyAsync clears it after a purchase so the
        /// next purchase fetches a fresh balance.
        /// </summary>
        private WalletDto? _wallet;
        private readonly ContentView _current;
        private readonly FlexLayout _owned;
        private readonly FlexLayout _catalog;
        private readonly Label _pending;
        private readonly Ui.Row _drawRow;
        private readonly Button _cancel;
        /// <summary>
        /// True while UseAsync, BuyAsync or CancelAsync is talking to the server. Cell taps and
        /// CancelAsync ignore input while it is set. OpenEditorAsync does not check it.
        /// </summary>
        private bool _busy;

        /// <summary>«Значки» — название экрана в шапке c подсказкой.</summary>
        public static string Title0 => L.T("icon_shop.title");

        /// <summary>
        /// Creates every control once. Later, Show only replaces _current's content, refills _owned
        /// and _catalog, and updates _pending, the draw row subtitle and _cancel's visibility.
        /// _content stays hidden until a load returns an enabled state.
        /// </summary>
        public IconShopPage(ApiClient api)
        {
            _api = api;
            Shell.SetNavBarIsVisible(this, false);
            Background = Ui.PageBrush();
            _status = new Label { TextColor = Ui.Muted, FontSize = 13, Margin = new Thickness(4, 0), LineBreakMode = LineBreakMode.WordWrap };
            _content = new VerticalStackLayout { Spacing = 14, IsVisible = false };
            _current = new ContentView();
            _owned = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap, Padding = new Thickness(10, 10, 4, 4) };
            _catalog = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap, Padding = new Thickness(10, 10, 4, 4) };
            _pending = new Label { TextColor = Ui.Body, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap, IsVisible = false };
            // Tapping this row runs OpenEditorAsync. The placeholder subtitle is replaced in Show
            // with either the price or the pending notice.
            _drawRow = new Ui.Row("edit", Ui.Sky, L.T("icon_shop.draw"), "…", OpenEditorAsync, null, "значок: нарисовать");
            _cancel = new Button
            {
                Text = L.T("icon_shop.cancel_btn"),
                BackgroundColor = Ui.Surface,
                BorderColor = Ui.Edge,
                BorderWidth = 1,
                TextColor = Ui.Soft,
                CornerRadius = 22,
                MinimumHeightRequest = 44,
                IsVisible = false,
                Margin = new Thickness(14, 0, 14, 12)
            };
            // The handler logs only the exception type name, so a failing cancel never propagates
            // out of the event handler.
            _cancel.Clicked += async (_, _) => { try { await CancelAsync(); } catch (Exception ex) { AppLog.Warn("LOOKS", "значки: отмена: " + ex.GetType().Name); } };
            // карточка «Сейчас»: значок + название активного
            _content.Add(Ui.Card(_current));
            _content.Add(Ui.GroupTitle(L.T("icon_shop.owned")));
            _content.Add(Ui.Card(_owned));
            _content.Add(Ui.GroupTitle(L.T("icon_shop.catalog")));
            _content.Add(Ui.Card(_catalog));
            _content.Add(Ui.GroupTitle(L.T("icon_editor.title")));
            _content.Add(Ui.Card(new VerticalStackLayout
            {
                Children =
                {
                    _drawRow,
                    new ContentView { Padding = new Thickness(14, 0, 14, 10), Content = _pending },
                    _cancel
                }
            }));
            // Row 0 is sized to the header. Row 1 takes the remaining height for the scrolling
            // content.
            var grid = new Grid
            {
                RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
            };
            grid.Add(Ui.BackHeader(this, Title0, Controls.PresetHint.Button(this, Title0, IconCatalog.Hint(L.Book))), 0, 0);
            grid.Add(new ScrollView
            {
                Content = new VerticalStackLayout
                {
                    Spacing = 14, Padding = new Thickness(16, 4, 16, 24),
                    Children = { _status, _content }
                }
            }, 0, 1);
            Content = grid;
        }

        /// <summary>
        /// The page reloads on every appearance, so returning from the editor page picks up a newly
        /// created pending request. Load errors are logged rather than thrown from this async void
        /// override.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try { await LoadAsync(); }
            catch (Exception ex) { AppLog.Warn("LOOKS", "значки: экран: " + ex.GetType().Name); }
        }

        private async Task LoadAsync()
        {
            // The loading text appears only before the first successful load. Reloads after an
            // action keep the old content on screen with an empty status.
            _status.Text = _state == null ? L.T("common.loading") : "";
            var st = await _api.GetLookIconsAsync();
            // The wallet is fetched even when the icon state request fails, and the two requests
            // run one after the other.
            _wallet = await _api.GetWalletAsync();
            // On failure, only the status text changes. _content keeps its previous visibility, so
            // content from an earlier load stays shown.
            if (st == null)
            {
                _status.Text = WalletRules.FailText(L.Book);
                return;
            }
            _state = st;
            // When the feature is switched off on the server, the whole content is hidden and only
            // the status text remains.
            if (!st.Enabled)
            {
                _status.Text = WalletRules.OffText(L.Book);
                _content.IsVisible = false;
                return;
            }
            _status.Text = "";
            _content.IsVisible = true;
            Show(st);
        }

        /// <summary>Название ключа — каталог это или свой значок.</summary>
        private static string TitleOf(string? key) =>
            key == null ? IconCatalog.DefaultName(L.Book)
            : IconCatalog.IsCatalogKey(key) ? IconCatalog.TitleOf(IconCatalog.Find(key["cat:".Length..]), L.Book)
            : L.T("icon_shop.own_drawing");

        private void Show(LookIconsDto st)
        {
            // Returns pixel data only for keys present in OwnPixels. A null key or a catalog key
            // yields null, and LookIconView then gets no pixels.
            string? Own(string? k) => k != null && st.OwnPixels.TryGetValue(k, out var px) ? px : null;

            // карточка «Сейчас»: значок + название
            var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(14, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.Add(new LookIconView(st.Active, Own(st.Active), 48), 0, 0);
            row.Add(new Label
            {
                Text = L.F("icon_shop.now", TitleOf(st.Active)),
                TextColor = Ui.Body, FontSize = 15, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap
            }, 1, 0);
            _current.Content = row;

            // купленные: стандартный значок, затем свои и каталожные
            _owned.Clear();
            // The standard icon is represented by a null key. It is active when st.Active is null,
            // and tapping it sends UseAsync(null).
            _owned.Add(Cell(null, null, IconCatalog.DefaultName(L.Book), st.Active == null, async () => await UseAsync(null)));
            // Owned keys appear in the order the server returns them. Owned catalog keys are shown
            // here and again in the catalog grid below.
            foreach (var k in st.Owned)
                _owned.Add(Cell(k, Own(k), TitleOf(k), st.Active == k, async () => await UseAsync(k)));

            // каталог: купленный — включить, прочие — купить по цене
            _catalog.Clear();
            // Every catalog icon is listed. An owned one switches to that icon when tapped; any
            // other opens the purchase flow and shows the raw st.PriceCatalog number after its
            // title.
            foreach (var c in IconCatalog.All)
            {
                var key = IconCatalog.Key(c);
                var owned = st.Owned.Contains(key);
                _catalog.Add(Cell(key, null,
                    owned ? L.F("icon_shop.cat_owned", IconCatalog.TitleOf(c, L.Book)) : IconCatalog.TitleOf(c, L.Book) + " · " + st.PriceCatalog,
                    st.Active == key,
                    owned ? () => UseAsync(key) : () => BuyAsync(c)));
            }

            // своя рисовка — из общего редактора
            _drawRow.SetSub(st.Pending != null ? L.T("icon_shop.draw_pending")
                : L.F("icon_shop.draw_sub", L.N("wallet.coins.n", st.PriceCustom)));
            // The note shows while a request is waiting or after any decision. Otherwise it is
            // hidden.
            _pending.IsVisible = st.Pending != null || st.LastDecided != null;
            var p = st.Pending;
            // A pending request takes precedence. Otherwise the last decision is described by its
            // Status: approved, rejected, or any other value as not passed. Decisions without
            // DecidedAt fall back to CreatedAt, and only the pending text includes the time of
            // day.
            _pending.Text = p != null
                ? L.F("icon_shop.pending", p.CreatedAt.ToLocalTime().ToString("dd.MM HH:mm"), LooksTexts.PendingMoney(p))
                : st.LastDecided is { Status: "approved" } a
                    ? L.F("icon_shop.approved", (a.DecidedAt ?? a.CreatedAt).ToLocalTime().ToString("dd.MM"))
                : st.LastDecided is { Status: "rejected" } r
                    ? L.F("icon_shop.rejected", (r.DecidedAt ?? r.CreatedAt).ToLocalTime().ToString("dd.MM"), LooksTexts.RejectedTail(r))
                : st.LastDecided is { } e
                    ? L.F("icon_shop.not_passed", (e.DecidedAt ?? e.CreatedAt).ToLocalTime().ToString("dd.MM"))
                : "";
            // Cancelling is offered only while a request is pending.
            _cancel.IsVisible = st.Pending != null;
        }

        /// <summary>Ячейка сетки: значок поверх подписи, рамкой — активный, по нажатию — действие.</summary>
        private View Cell(string? key, string? pixels, string title, bool active, Func<Task> tap)
        {
            var inner = new VerticalStackLayout
            {
                WidthRequest = 84, Spacing = 2, Margin = new Thickness(0, 0, 6, 8), Padding = new Thickness(2, 6),
                Children =
                {
                    new LookIconView(key, pixels, 44) { HorizontalOptions = LayoutOptions.Center },
                    new Label
                    {
                        Text = title, TextColor = active ? Ui.AccentText : Ui.Muted, FontSize = 11, HorizontalTextAlignment = TextAlignment.Center,
                        LineBreakMode = LineBreakMode.WordWrap, MaxLines = 2
                    }
                }
            };
            var cell = new Border
            {
                Content = inner, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                Stroke = active ? Ui.Accent : Colors.Transparent, StrokeThickness = active ? 2 : 0, BackgroundColor = Colors.Transparent,
            };
            var g = new TapGestureRecognizer();
            // Taps are dropped while another request runs or when the cell is already active, so
            // tapping the current icon does nothing. Errors are logged by type name only.
            g.Tapped += async (_, _) => { try { if (!_busy && !active) await tap(); } catch (Exception ex) { AppLog.Warn("LOOKS", "значки: нажатие: " + ex.GetType().Name); } };
            cell.GestureRecognizers.Add(g);
            // Screen readers get the title, with an active marker added for the current icon.
            SemanticProperties.SetDescription(cell, active ? L.F("icon_shop.active_suffix", title) : title);
            return cell;
        }

        /// <summary>
        /// Does not check _busy itself; the tap handler in Cell does that. A null response is
        /// treated as no connection.
        /// </summary>
        private async Task UseAsync(string? key)
        {
            _busy = true;
            try
            {
                var resp = await _api.UseIconAsync(key);
                AppLog.Info("LOOKS", "значки: включить — " + (resp?.Status ?? "нет связи"));
                // Any status other than "ok" shows the server's text, or the generic failure text
                // when there is none. The page reloads in every case.
                if (resp == null || resp.Status != "ok")
                    await DisplayAlertAsync(Title0, resp?.Text ?? WalletRules.FailText(L.Book), L.T("common.got_it"));
                await LoadAsync();
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Steps in order: require loaded state, fetch the wallet if it is not cached, let the user
        /// confirm payment at the catalog price, then send the purchase.
        /// </summary>
        private async Task BuyAsync(CatalogIcon c)
        {
            if (_state == null) return;
            if (_wallet == null)
                _wallet = await _api.GetWalletAsync();
            if (_wallet == null)
            {
                await DisplayAlertAsync(Title0, WalletRules.FailText(L.Book), L.T("common.got_it"));
                return;
            }
            var choice = await WalletPay.ConfirmAsync(this, _wallet, L.F("icon_shop.what", IconCatalog.TitleOf(c, L.Book)), _state.PriceCatalog, false);
            // _busy is checked again after the dialog, because another action may have started
            // while it was open.
            if (!choice.Go || _busy) return;
            _busy = true;
            try
            {
                // The stones the user picked and the Exact flag from the dialog are sent together
                // with the price the user was shown.
                var resp = await _api.BuyIconAsync(IconCatalog.Key(c), choice.StoneList, _state.PriceCatalog, choice.Exact);
                AppLog.Info("LOOKS", "значки: купить — " + (resp?.Status ?? "нет связи"));
                // A result alert is always shown; a null or empty text falls back to the failure
                // text.
                await DisplayAlertAsync(Title0, string.IsNullOrEmpty(resp?.Text) ? WalletRules.FailText(L.Book) : resp.Text, L.T("common.got_it"));
                // The balance has likely changed, so the cached wallet is dropped and BuyAsync
                // fetches it again next time.
                _wallet = null;
                await LoadAsync();
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Only one custom request may wait at a time, so the editor opens only when nothing is
        /// pending. It receives the custom price and the PayLater flag from the loaded state.
        /// </summary>
        private async Task OpenEditorAsync()
        {
            if (_state == null) return;
            if (_state.Pending != null)
            {
                await this.DisplayAlertAsync(Title0, LooksTexts.IconPending, L.T("common.got_it"));
                return;
            }
            await Controls.Nav.Push(Navigation, new IconEditorPage(_api, _state.PriceCustom) { PayLater = _state.PayLater });
        }

        private async Task CancelAsync()
        {
            // The busy check happens before the confirmation, so no question is asked while
            // another request runs.
            if (_busy) return;
            // The question's money tail comes from CancelMoney. A request with Charged == false,
            // or no request at all, reads as free; otherwise it reads as a refund.
            var ok = await DisplayAlertAsync(Title0, L.F("icon_shop.cancel_q", LooksTexts.CancelMoney(_state?.Pending)), L.T("icon_shop.cancel_btn"), L.T("icon_shop.keep"));
            if (!ok) return;
            _busy = true;
            try
            {
                var resp = await _api.CancelIconAsync();
                AppLog.Info("LOOKS", "значки: отмена заявки — " + (resp?.Status ?? "нет связи"));
                await DisplayAlertAsync(Title0, resp?.Text ?? WalletRules.FailText(L.Book), L.T("common.got_it"));
                await LoadAsync();
            }
            finally { _busy = false; }
        }
    }

    /// <summary>Тексты про монеты за заявки на значки.</summary>
    public static class LooksTexts
    {
        /// <summary>Заявка на свой значок уже ждёт решения.</summary>
        public static string IconPending => L.T("looks.icon_pending");

        /// <summary>Хвост про монеты у ждущей заявки: цена / бесплатно / уже списаны.</summary>
        public static string PendingMoney(LookRequestDto p) =>
            (p.Charged == false ? (p.PriceCoins > 0 ? " " + L.N("looks.pending.price.n", p.PriceCoins) : " " + L.T("looks.pending.none")) : " " + L.T("looks.pending.charged"));

        /// <summary>Хвост про монеты у отказа: вернулись / не списывались.</summary>
        public static string RejectedTail(LookRequestDto d)
        {
            // Only Charged == false counts as never charged. Both true and null read as refunded.
            var tail = L.T(d.Charged == false ? "looks.rejected.free" : "looks.rejected.refunded");
            // A reason made only of whitespace is treated as missing. A real reason is trimmed
            // before it is inserted.
            return !string.IsNullOrWhiteSpace(d.Reason)
                ? L.F("looks.rejected.tail_reason", d.Reason.Trim(), tail) : L.F("looks.rejected.tail", tail);
        }

        /// <summary>Про монеты в вопросе об отмене: вернутся / не списывались.</summary>
        public static string CancelMoney(LookRequestDto? p) => L.T(p == null || p.Charged == false ? "looks.cancel.free" : "looks.cancel.refund");
    }
