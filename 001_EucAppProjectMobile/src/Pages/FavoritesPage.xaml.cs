using System.Collections.ObjectModel;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

// «Избранное» — пункт верхнего таба «Сообщества» → Избранное. В шапке — крошки «Главная › Сообщества › Избранное», по центру — «Избранное», справа «⟳» (перечитать). Под шапкой — карточки избранного с сервера; тап — открыть чат.
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class FavoritesPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly ObservableCollection<FavoriteDto> _items = new();
    private int _reloadGen;

    public FavoritesPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        // The list itself is the binding context, so the XAML binds ItemsSource to "{Binding}"
        // directly.
        BindingContext = _items;
        Crumbs.SetPath(
            (L.T("tab.home"), () => Nav.GoHome(Navigation)),
            (L.T("tab.people"), () => Nav.GoToSection(Navigation)),
            (L.T("tab.people.fav"), null));
    }

    /// <summary>
    /// Runs on every return to the page, so coming back from a chat reloads the list.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await Reload();
    }

    private async Task Reload()
    {
        var gen = ++_reloadGen;
        SetBusy(true);
        // Clearing first means a refresh shows an empty list with the spinner until the new data
        // arrives.
        _items.Clear();
        EmptyLabel.IsVisible = false;

        // Даём циклу обработать ввод/перерисовку до тяжёлого GET — UI не «зависает».
        await Task.Yield();
        var items = await _api.GetFavoritesAsync();
        if (gen != _reloadGen) return;
        // A null result means the request failed, not an empty list; the label then shows the
        // load-failed text, and it keeps that text on later empty loads.
        if (items is null) { SetBusy(false); EmptyLabel.Text = L.T("fav.load_failed"); EmptyLabel.IsVisible = true; return; }

        var n = 0;
        foreach (var it in items)
        {
            _items.Add(it);
            // Yields every 8 cards so adding many items doesn't block input and drawing; with 20
            // favourites the loop yields twice.
            if (++n % 8 == 0) { await Task.Yield(); if (gen != _reloadGen) return; }
        }
        SetBusy(false);
        EmptyLabel.IsVisible = _items.Count == 0;
    }

    // Передаём свой Navigation — «Назад» из чата вернёт именно на этот стек.
    private async void OnFavoriteTapped(object? sender, TappedEventArgs e)
    {
        // Cards get their FavoriteDto as BindingContext from the item template; any other sender
        // is ignored.
        if ((sender as BindableObject)?.BindingContext is not FavoriteDto fav) return;
        // Тот же чат, что из «Моих сообществ».
        var c = new CommunityDto(fav.CommunityId, Guid.Empty, fav.Title, null, false, null, 0, "geo", null);
        await Nav.Push(Navigation, new CommunityChatPage(_api, c, null), true);
    }

    private async void OnRefreshClicked(object? sender, EventArgs e) => await Reload();

    // Назад — через Nav.Back.
    private async void OnBackClicked(object? sender, EventArgs e)
    {
        try { await Nav.Back(Navigation, this); }
        catch (Exception ex) { AppLog.Warn("NAV", "«назад»: " + ex.GetType().Name); }
    }

    private void SetBusy(bool busy)
    {
        // Крутящееся колесо посреди страницы.
        Busy.IsVisible = busy;
        Busy.IsRunning = busy;
    }
}
