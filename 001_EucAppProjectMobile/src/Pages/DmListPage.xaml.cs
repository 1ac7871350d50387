/*
 * Shows the user's direct-message conversations and lets them open a chat, open the other person's
 * profile, or remove or clear a conversation on their side only. Reload is the central path:
 * OnAppearing, the refresh button and the row menu all call it, and a generation counter lets a
 * newer reload discard an older one's results. Each successful load also starts a background pass
 * that prunes and trims the on-disk chat copies to match the server list. _rowMenuAt is shared by
 * the avatar and "⋮" handlers and the card tap handler, so a card tap arriving with them is
 * ignored.
 */
using System.Collections.ObjectModel;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Graphics;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

public partial class DmListPage : ContentPage
{
    private readonly ApiClient _api;

    public DmListPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        Crumbs.SetPath((L.T("tab.home"), () => Nav.GoHome(Navigation)),
            (L.T("tab.people"), () => Nav.GoToSection(Navigation)),
            (L.T("tab.people.dm"), null));
        BindingContext = _items;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await Reload();
    }

    private readonly ObservableCollection<DmConversationDto> _items = new();
    /// <summary>
    /// Incremented at the start of each Reload; a reload whose captured value no longer matches has
    /// been overtaken and stops touching _items.
    /// </summary>
    private int _reloadGen;

    private async Task Reload()
    {
        int gen = ++_reloadGen;
        // во время загрузки текст пустоты не показываем, только волчок
        SetBusy(true);
        _items.Clear();
        EmptyLabel.IsVisible = false;
        // Lets the cleared list and the spinner render before the network wait.
        await Task.Yield();

        var loaded = await _api.GetDmConversationsAsync();
        // Rechecked after every await, because appearing or refresh can start a newer reload
        // meanwhile.
        if (gen != _reloadGen) return;
        // Null means the request failed, unlike an empty list, which falls through and shows the
        // empty label at the end.
        if (loaded is null)
        {
            SetBusy(false);
            EmptyLabel.Text = L.T("dm.list.load_failed");
            EmptyLabel.IsVisible = true;
            return;
        }

        // копии на диске только у тех, кто ещё есть в живом списке
        var ids = loaded.Select(c => c.ConversationId).ToList();
        // вычищения с ДРУГИХ устройств: сервер отдаёт clearedUpto —
        // по нему подрезаем копию ЭТОГО устройства
        var cleared = loaded.Where(c => c.ClearedUpto > 0).Select(c => (c.ConversationId, c.ClearedUpto)).ToList();
        // Not awaited, so disk pruning runs off the UI thread and the list fills without waiting
        // for it; exceptions inside it go unobserved.
        _ = Task.Run(() =>
        {
            int gone = ChatCache.KeepOnlyDm(ids);
            if (gone > 0) AppLog.Info("CHAT", "список «Личные»: стёрто копий бесед, которых больше нет: " + gone);
            int trimmed = 0;
            foreach (var (id, upto) in cleared)
                trimmed += ChatCache.TrimUpTo<ChatCacheRow>(ChatCache.DmKey(id), upto, x => x.Id);
            if (trimmed > 0) AppLog.Info("CHAT", "список «Личные»: из копий убрано очищенного на другом устройстве: " + trimmed);
        });

        // добавляем порциями, уступая поток UI каждые 8 элементов
        int k = 0;
        foreach (var it in loaded)
        {
            _items.Add(it);
            // With 20 conversations it yields after the 8th and 16th; if a newer reload started
            // and cleared _items meanwhile, this one returns instead of appending into the new
            // list.
            if (++k % 8 == 0) { await Task.Yield(); if (gen != _reloadGen) return; }
        }
        SetBusy(false);
        EmptyLabel.IsVisible = _items.Count == 0;
    }

    // аватар открывает профиль собеседника; отметка времени гасит
    // тап по карточке, пришедший вместе с этим
    private async void OnAvatarTapped(object? sender, TappedEventArgs e)
    {
        // Stamped before the push so the card tap from the same touch falls inside the 600 ms
        // window.
        _rowMenuAt = DateTime.UtcNow;
        var item = (sender as BindableObject)?.BindingContext as DmConversationDto;
        if (item is not null)
            await Nav.Push(Navigation, new PublicProfilePage(_api, item.OtherUserId));
    }

    // тап по карточке сразу после аватара или «⋮» чат не открывает
    private async void OnConversationTapped(object? sender, TappedEventArgs e)
    {
        if ((DateTime.UtcNow - _rowMenuAt).TotalMilliseconds < 600) return;
        var item = (sender as BindableObject)?.BindingContext as DmConversationDto;
        if (item is not null)
            await Nav.Push(Navigation, new DmChatPage(_api, item));
    }

    private async void OnRefreshClicked(object sender, EventArgs e) => await Reload();

    // «⋮»: удалить чат или очистить переписку — только у себя
    private async void OnRowMoreClicked(object? sender, EventArgs e)
    {
        _rowMenuAt = DateTime.UtcNow;
        var item = (sender as BindableObject)?.BindingContext as DmConversationDto;
        if (item is null) return;

        string remove = Dm("Удалить чат");
        string clear = Dm("Очистить переписку");
        var choice = await DisplayActionSheet(item.OtherNick, Dm("Отмена"), remove, clear);
        bool isRemove = choice == remove;
        // Cancel and a dismissed sheet both end here.
        if (!isRemove && choice != clear) return;

        bool confirmed = isRemove
            ? await DisplayAlert(Dm("Удалить чат?"),
                Dm("Чат исчезнет только у вас — у собеседника переписка останется. Новое сообщение вернёт чат в список."),
                Dm("Да"), Dm("Отмена"))
            : await DisplayAlert(Dm("Очистить переписку?"),
                Dm("Сообщения исчезнут только у вас — у собеседника переписка останется."),
                Dm("Да"), Dm("Отмена"));
        if (!confirmed) return;

        // With no known last message, long.MaxValue is sent as the bound, so the bound cuts
        // nothing off.
        long upto = item.LastId > 0 ? item.LastId : long.MaxValue;
        var (result, error) = isRemove
            ? await _api.RemoveDmAsync(item.ConversationId, upto)
            : await _api.ClearDmAsync(item.ConversationId, upto);

        // Errors are matched by exact text; a conversation gone from the server just reloads the
        // list instead of showing an alert.
        if (result is null)
        {
            AppLog.Warn("CHAT", "список «Личные»: " + (isRemove ? "удалить чат" : "очистить") + " не вышло — "
                + (error == "Сервер ещё не обновлён — попробуйте позже." ? "сервер без миграции 129"
                    : error == "Этой переписки больше нет на сервере." ? "беседы нет (404)"
                    : "нет связи или ошибка"));
            if (error == "Этой переписки больше нет на сервере.")
            {
                await Reload();
                return;
            }
            await DisplayAlert("", Dm(error ?? "Не получилось — проверьте связь и попробуйте ещё раз."), L.T("common.ok"));
            return;
        }

        // Not awaited; the local copy is deleted only after the server call succeeded.
        UnreadBadge.RefreshAsync(true);
        ChatCache.Delete(ChatCache.DmKey(item.ConversationId));
        AppLog.Info("CHAT", "список «Личные»: " + (isRemove ? "чат удалён у себя" : "переписка очищена у себя"));
        await Reload();
    }

    private DateTime _rowMenuAt;

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        try { await Nav.Back(Navigation, this); }
        catch (Exception ex) { AppLog.Warn("NAV", "«назад»: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Every user-facing text in the menu and alerts goes through DmHideRules.Show with the current
    /// L.Book.
    /// </summary>
    private static string Dm(string raw) => DmHideRules.Show(raw, L.Book);

    private void SetBusy(bool busy)
    {
        Busy.IsVisible = busy;
        Busy.IsRunning = busy;
    }
}
