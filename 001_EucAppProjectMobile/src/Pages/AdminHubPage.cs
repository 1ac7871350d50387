/*
 * Builds the administration hub: a scrollable list of rows under a back header, each row opening
 * one admin tool. Most rows go through Ui.OpenSignedIn with a title and a callback that receives a
 * navigation object and opens the target page with the shared ApiClient. The two wheel dev-tool
 * rows skip that wrapper and navigate directly with this page's Navigation.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Hub for administration.
/// </summary>
public sealed class AdminHubPage : ContentPage
{
    /// <summary>
    /// The ApiClient is not kept in a field; it is only captured by the row callbacks and handed to
    /// each target page.
    /// </summary>
    public AdminHubPage(ApiClient api)
    {
        // The Shell navigation bar is hidden because the page draws its own back header in grid
        // row 0.
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        // Nine rows in all: seven use Ui.OpenSignedIn, and the BLE and telemetry rows call Nav
        // without the api. The looks row passes AdminLooksPage.Title0 instead of a literal, so its
        // title matches that page's own header.
        var rows = Ui.Rows(
            new Ui.Row("people", Ui.Amber, "Пользователи", "роли, блокировки, версии приложения",
                () => Ui.OpenSignedIn(this, api, "Администрирование",
                    nav => Nav.OpenAdminUsers(nav, api))),
            new Ui.Row("tracks", Ui.Amber, "Модерация треков", "заявки на общую карту",
                () => Ui.OpenSignedIn(this, api, "Модерация треков",
                    nav => Nav.OpenAdminMapTracks(nav, api))),
            new Ui.Row("pin", Ui.Amber, "Модерация точек", "заявки на общую карту",
                () => Ui.OpenSignedIn(this, api, "Модерация точек",
                    nav => Nav.OpenAdminMapPoints(nav, api))),
            new Ui.Row("flag", Ui.Amber, "Модерация внешнего вида", "свои цвета земли и значки",
                () => Ui.OpenSignedIn(this, api, AdminLooksPage.Title0,
                    nav => Nav.OpenAdminLooks(nav, api))),
            new Ui.Row("bell", Ui.Amber, "Уведомления супервизора", "поддержка, заявки, скрытое фильтром",
                () => Ui.OpenSignedIn(this, api, "Уведомления супервизора",
                    nav => Nav.Push(nav, new AdminPushPrefsPage(api)))),
            new Ui.Row("bell", Ui.Amber, "Широковещательное уведомление", "пуш всем, голос, бортжурнал и Telegram",
                () => Ui.OpenSignedIn(this, api, "Широковещательное уведомление",
                    nav => Nav.Push(nav, new AdminBroadcastPage(api)))),
            // Dev tools for a new wheel: the BLE protocol log and the telemetry-frame test.
            new Ui.Row("search", Ui.Soft, "Разведка колеса (BLE)", "лог протокола нового колеса",
                () => Nav.OpenAdminBle(Navigation)),
            new Ui.Row("pulse", Ui.Soft, "Тест телеметрии колеса", "разбор кадров на лету",
                () => Nav.OpenAdminWheelTest(Navigation)),
            // Who may open the drag table.
            new Ui.Row("phone", Ui.Amber, "Телефоны в драге", "кого пускать в таблицу драга",
                () => Ui.OpenSignedIn(this, api, "Телефоны в драге",
                    nav => Nav.Push(nav, new AdminDragPhonesPage(api)))));

        var content = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(16, 4, 16, 24) };
        content.Add(rows);
        content.Add(new Label
        {
            Text = "Видно только администраторам.",
            TextColor = Ui.Muted, FontSize = 13,
            Margin = new Thickness(4, 0),
        });

        // The header row is Auto-sized, and the Star row gives the ScrollView the remaining
        // height, so a long list scrolls under a fixed header.
        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        root.Add(Ui.BackHeader(this, "Администрирование"), 0, 0);
        root.Add(new ScrollView { Content = content }, 0, 1);
        Content = root;
    }
}
