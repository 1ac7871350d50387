using System.Collections.ObjectModel;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

public partial class CommunityPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly ObservableCollection<NodeRow> _rows = new();
    private readonly Stack<GeoNodeDto> _trail = new();

    // --- поиск по географии ---
    private bool _searching;
    private bool _searchGlobal;
    private CancellationTokenSource? _searchDebounce;
    private int _searchNo;
    private int _loadNo;

    public CommunityPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        // Хлебные крошки: Главная › Сообщества › (текущий уровень = последняя крошка).
        Crumbs.SetPath((L.T("tab.home"),    () => Nav.GoHome(Navigation)),
                       (L.T("tab.people"),  () => Nav.GoToSection(Navigation)),
                       (L.T("community.crumb"), null));
        BindableLayout.SetItemsSource(NodesView, _rows);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The trail survives navigation to a chat and back, so the root is fetched only on the
        // first appearance and the current level is kept.
        if (_trail.Count == 0)
            await LoadRoot();
    }

    // ---------------- ГЕОГРАФИЯ ----------------

    private async Task LoadRoot()
    {
        var root = await _api.GetRootAsync();
        if (root == null)
        {
            await DisplayAlert(L.T("community.title"), L.T("community.server_down"), L.T("common.ok"));
            return;
        }
        _trail.Clear();
        _trail.Push(root);
        await LoadChildrenOf(root);
    }

    // Грузим детей узла; добавление строк режем Yield'ами, чтобы не подвисал UI.
    private async Task LoadChildrenOf(GeoNodeDto node)
    {
        var my = ++_loadNo;
        _rows.Clear();
        SetBusy(true);
        // Yielding lets the spinner render before the network call and row building begin.
        await Task.Yield();            // дать показать крутилку ДО работы с деревом
        try
        {
            var kids = await _api.GetChildrenAsync(node.Id);
            if (my != _loadNo || _searching) return;
            PathLabel.Text = node.FullPath;
            UpButton.IsVisible = _trail.Count > 1;

            // Чат ЭТОГО раздела — сразу под заголовком, во ВСЕХ подкатегориях.
            LevelChatCard.IsVisible = true;
            LevelChatTitle.Text = node.HasCommunity ? L.F("community.level.enter", node.Name)
                                                    : L.F("community.level.open", node.Name);
            LevelChatSub.Text = node.HasCommunity
                ? L.T("community.level.sub_has")
                : L.T("community.level.sub_none");

            // A null result leaves the list empty without an alert; the level chat card is still
            // shown.
            if (kids != null)
            {
                for (int i = 0; i < kids.Count; i++)
                {
                    _rows.Add(new NodeRow(kids[i], false));
                    // Yields after every 8th row, e.g. after rows 8, 16, 24, so a long list fills
                    // in frames instead of blocking the UI.
                    if ((i + 1) % 8 == 0) await Task.Yield();   // кадр — чтобы не «залипало»
                    if (my != _loadNo || _searching) return;
                }
            }
        }
        finally { if (my == _loadNo) SetBusy(false); }
    }

    // Крутилка — в одном месте, чтобы везде ставилась/снималась единообразно.
    private void SetBusy(bool busy)
    {
        Busy.IsVisible = busy;
        Busy.IsRunning = busy;
    }

    private async void OnNodeTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not BindableObject bo || bo.BindingContext is not NodeRow row) return;
        var node = row.Node;
        if (node.HasChildren)
        {
            // In search mode the trail does not lead to the tapped node, so a plain push would
            // leave a wrong path; the search-specific descent rebuilds it.
            if (_searching)
                await DescendFromSearchAsync(node);     // из результата поиска — спуск из найденного
            else
            {
                _trail.Push(node);                      // спуск дальше по географии
                await LoadChildrenOf(node);
            }
        }
        else if (node.HasCommunity)
            await EnterChat(node);                              // крайнее, чат есть — войти
        else
            await CreateAndEnter(row);                          // крайнее, чата нет — предложить создать
    }

    // Кнопка на строке — чат узла: войти или создать.
    private async void OnActionTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not BindableObject bo || bo.BindingContext is not NodeRow row) return;
        var node = row.Node;
        if (node.HasCommunity)
            await EnterChat(node);
        else
            await CreateAndEnter(row);
    }

    // Чат юзера на уровне. Вход — только по явному нажатию: ни одного сетевого вызова
    // при отображении дерева, чтобы навигация/субдерево укладывались в кадр.
    private async Task EnterChat(GeoNodeDto node)
    {
        var c = await _api.GetCommunityByNodeAsync(node.Id);
        if (c == null)
            await DisplayAlert(L.T("community.one"), L.T("community.open_failed"), L.T("common.ok"));
        else
            await OpenChat(c);
    }

    private async Task CreateAndEnter(NodeRow row)
    {
        var node = row.Node;
        if (!await DisplayAlert(L.T("community.create.title"),
                L.F("community.create.q", node.Name),
                L.T("community.create_btn"), L.T("common.cancel"))) return;
        var created = await _api.CreateCommunityAsync(node.Id, node.Name);
        if (created == null)
            await DisplayAlert(L.T("community.create.title"), L.T("community.create.failed"), L.T("common.ok"));
        else
        {
            // Updating the row in place switches its action button without reloading the level.
            row.MarkHasCommunity();     // кнопка с «+» сразу становится самим чатом
            await OpenChat(created);
        }
    }

    private async Task OpenChat(CommunityDto community)
        => await Nav.Push(Navigation, new CommunityChatPage(_api, community));

    // Чат ЭТОГО раздела (карточка сверху) — есть или создаёт.
    private async void OnLevelChatTapped(object? sender, EventArgs e)
    {
        if (_trail.Count == 0) return;
        // The top of the trail is always the level whose children are shown, so its chat is the
        // one on the card.
        var node = _trail.Peek();
        if (node.HasCommunity) { await EnterChat(node); return; }
        if (!await DisplayAlert(L.T("community.chat.create.title"), L.F("community.chat.create.q", node.Name),
                L.T("community.create_btn"), L.T("common.cancel"))) return;
        var c = await _api.CreateCommunityAsync(node.Id, node.Name);
        if (c == null) { await DisplayAlert(L.T("community.chat.create.fail_title"), L.T("community.create.failed"), L.T("common.ok")); return; }
        LevelChatTitle.Text = L.F("community.level.enter", node.Name);
        LevelChatSub.Text = L.T("community.level.sub_has");
        // Records are immutable and a Stack has no in-place replace, so the top is popped and a
        // copy with HasCommunity set is pushed; otherwise the next tap on the card would offer
        // creation again.
        _trail.Pop(); _trail.Push(node with { HasCommunity = true });   // обновляем узел в стеке
        await OpenChat(c);
    }

    // Назад: по стеку навигации, а если он пуст — на главную вкладку.
    private async void OnBackClicked(object? sender, EventArgs e)
    {
        if (Navigation.NavigationStack.Count > 1)
            await Navigation.PopAsync();
        else
            await Shell.Current.GoToAsync("//main");
    }

    // Меню — на корневую вкладку.
    private async void OnMenuClicked(object? sender, EventArgs e)
        => await Shell.Current.GoToAsync("//main");

    // Вверх по иерархии (внутрь детей уровня — тапом по строке ниже).
    private async void OnUpClicked(object? sender, EventArgs e)
    {
        // The root must stay in the trail; popping it would leave nothing to reload.
        if (_trail.Count <= 1) return;
        _trail.Pop();
        await LoadChildrenOf(_trail.Peek());
    }

    private async void OnRefreshing(object? sender, EventArgs e)
    {
        // Pull-to-refresh repeats the current search while searching, otherwise reloads the
        // current level; the indicator is reset in both paths.
        if (_searching) { await RunSearchAsync(); Refresh.IsRefreshing = false; return; }
        if (_trail.Count > 0) await LoadChildrenOf(_trail.Peek());
        Refresh.IsRefreshing = false;
    }

    // ---------------- ПОИСК по географии ----------------

    private void OnSearchChanged(object? sender, TextChangedEventArgs e) => ScheduleSearch(e.NewTextValue);
    private void OnSearchCompleted(object? sender, EventArgs e) => ScheduleSearch(SearchEntry.Text, immediate: true);

    private void OnSearchClearTapped(object? sender, EventArgs e) => SearchEntry.Text = "";

    // Переключатель области: вся география ⇄ только раздел из хлебных крошек, в котором открыт поиск.
    private void OnSearchScopeTapped(object? sender, EventArgs e)
    {
        _searchGlobal = !_searchGlobal;
        ScheduleSearch(SearchEntry.Text, immediate: true);
    }

    // Дебаунс: ждём паузу в наборе, потом бьём в API. Новый ввод отменяет прошлый запрос.
    private void ScheduleSearch(string text, bool immediate = false)
    {
        // Cancelling the previous source stops its pending delay, so only the last keystroke
        // within 400 ms reaches RunSearchAsync.
        _searchDebounce?.Cancel();
        _searchDebounce?.Dispose();
        var cts = _searchDebounce = new CancellationTokenSource();

        var q = (text ?? "").Trim();
        SearchClear.IsVisible = q.Length > 0;
        if (q.Length == 0)
        {
            // Only leaving search mode restores the tree; clearing an already empty field in tree
            // mode does nothing.
            if (_searching)        // поле очищено — назад в обычное дерево
            {
                _searching = false;
                _searchGlobal = false;
                SearchScopeLabel.IsVisible = false;
                // RunSearchAsync compares its captured number against _searchNo after the network
                // call, so bumping it here makes any in-flight answer discard itself instead of
                // overwriting the restored tree.
                _searchNo++;        // отменить висящий запрос, чтобы он не вернул результаты
                if (_trail.Count > 0) _ = LoadChildrenOf(_trail.Peek());
            }
            return;   // при обычном дереве очистка поля ничего не делает
        }
        _searching = true;   // первый же символ переводит дерево в режим поиска

        _ = Task.Run(async () =>
        {
            try
            {
                if (!immediate)
                    await Task.Delay(400, cts.Token);            // ждём паузу в наборе (400 мс)
                // A cancel can land after the delay finishes but before this point; the check
                // keeps a superseded search from starting.
                if (cts.IsCancellationRequested) return;
                // The worker runs on a pool thread, and RunSearchAsync touches controls and the
                // row collection, so it must run on the main thread.
                await MainThread.InvokeOnMainThreadAsync(() => RunSearchAsync());   // доиграть UI на главном
            }
            catch (OperationCanceledException) { }
            catch { }
        }, cts.Token);
    }

    private async Task RunSearchAsync()
    {
        var q = (SearchEntry.Text ?? "").Trim();
        // A scheduled search can arrive after the field was cleared or after a tap left search
        // mode; both cases are ignored.
        if (q.Length == 0 || !_searching) return;

        // Область поиска: вся география или только текущий раздел (верх стека =
        // тот узел, во вложения которого тапом провалился — его и ищем в глубину).
        var my = ++_searchNo;
        // At the root (one entry in the trail) there is no narrower region, so the search is
        // always global there and the scope label is hidden.
        GeoNodeDto? scope = !_searchGlobal && _trail.Count > 1 ? _trail.Peek() : null;
        if (_trail.Count > 1)
        {
            SearchScopeLabel.IsVisible = true;
            SearchScopeLabel.Text = scope != null ? L.F("community.search.in", scope.Name)
                                                  : L.F("community.search.all", _trail.Peek().Name);
        }
        else SearchScopeLabel.IsVisible = false;
        // Search hides the level controls; LoadChildrenOf shows them again when the tree returns.
        UpButton.IsVisible = false;           // «Вверх» не относится к выдаче поиска
        LevelChatCard.IsVisible = false;      // чат раздела поверх статуса в этом состоянии лишний
        PathLabel.Text = L.F("community.search.q", q);
        SetBusy(true);
        List<GeoNodeDto>? found;
        try { found = await _api.SearchGeoAsync(q, scope?.Id); }
        finally { SetBusy(false); }

        // Пока ждали сеть, могли сменить запрос или очистить — тогда этот ответ устарел.
        if (my != _searchNo || !_searching) return;

        _rows.Clear();
        if (found == null) { PathLabel.Text = L.T("community.search.offline"); return; }
        if (found.Count == 0) { PathLabel.Text = scope != null ? L.F("community.search.none_in", q, scope.Name) : L.F("community.search.none", q); return; }

        // 50 or more results is reported as "many" rather than an exact count, e.g. 3 results
        // shows the count, 50 shows the generic message.
        PathLabel.Text = found.Count >= 50 ? L.F("community.search.many", q) : L.F("community.search.found", found.Count);
        foreach (var g in found)
            _rows.Add(new NodeRow(g, true));
    }

    // Тап по результату поиска: сам узел (кнопка — чат) и дальше тем же путём, что в обычном дереве.
    private async Task DescendFromSearchAsync(GeoNodeDto node)
    {
        _searching = false;
        _searchGlobal = false;
        _searchNo++;
        SearchScopeLabel.IsVisible = false;
        // Без события — иначе сброс поля запустил бы повторный поиск по уже пустой строке.
        SearchEntry.TextChanged -= OnSearchChanged;
        SearchEntry.Text = "";
        SearchClear.IsVisible = false;
        SearchEntry.TextChanged += OnSearchChanged;

        // В стеке оставляем корень и ставим найденный узел поверх.
        var parent = _trail.Count > 0 ? _trail.Last() : null;
        _trail.Clear();
        if (parent != null) _trail.Push(parent);
        _trail.Push(node);
        await LoadChildrenOf(node);
    }
}
