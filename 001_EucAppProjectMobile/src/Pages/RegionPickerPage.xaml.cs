/*
 * Lets the user walk a server-provided region tree and pick one node, passing its id and full path
 * to the caller's callback and then popping the page. The root is fetched when the page first
 * appears. Each drill-in, step up or refresh reloads the child rows of the node on top of the
 * breadcrumb stack. A version counter makes an older, still-running load give way to a newer one.
 */
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

public partial class RegionPickerPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly Action<Guid, string> _onPicked;
    private readonly System.Collections.ObjectModel.ObservableCollection<PickerRow> _rows = new();
    /// <summary>
    /// Breadcrumb path from the root to the node whose children are shown; the top is the current
    /// node, and a count of one means the root itself is shown.
    /// </summary>
    private readonly Stack<GeoNodeDto> _trail = new();
    /// <summary>
    /// Bumped by every load; a load whose number no longer matches stops adding rows and leaves the
    /// spinner to the newer load.
    /// </summary>
    private int _loadVersion;

    public RegionPickerPage(ApiClient api, Action<Guid, string> onPicked)
    {
        InitializeComponent();
        _api = api;
        _onPicked = onPicked;
        BindableLayout.SetItemsSource(NodesView, _rows);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Only an empty trail triggers a root load, so appearing again keeps the user's position.
        if (_trail.Count == 0) await LoadRoot();
    }

    private async Task LoadRoot()
    {
        var root = await _api.GetRootAsync();
        if (root is null)
        {
            await DisplayAlert(L.T("regpick.alert"), L.T("community.server_down"), L.T("common.ok"));
            await Navigation.PopAsync();
            return;
        }
        _trail.Clear();
        _trail.Push(root);
        await LoadChildrenOf(root);
    }

    private async Task LoadChildrenOf(GeoNodeDto node)
    {
        // Example: a tap on A starts load 1, and a tap on B starts load 2 before A's children
        // arrive; load 1 then sees 2 != 1 and returns without touching rows or labels.
        var version = ++_loadVersion;
        _rows.Clear();
        SetBusy(true);
        await Task.Yield(); // let the spinner paint before the queries begin
        try
        {
            var kids = await _api.GetChildrenAsync(node.Id);
            if (version != _loadVersion) return;
            PathLabel.Text = node.FullPath;
            UpButton.IsVisible = _trail.Count > 1;
            ChooseThisButton.IsVisible = _trail.Count > 1;
            if (kids is not null)
            {
                var added = 0;
                foreach (var k in kids)
                {
                    if (version != _loadVersion) return;
                    _rows.Add(new PickerRow(k));
                    // Yielding after every eighth row keeps the UI responsive while a long list
                    // fills.
                    if (++added % 8 == 0) await Task.Yield();
                }
            }
        }
        finally
        {
            if (version == _loadVersion) SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        Busy.IsVisible = busy;
        Busy.IsRunning = busy;
    }

    private async void OnNodeTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not BindableObject b || b.BindingContext is not PickerRow row) return;
        var node = row.Node;
        if (node.HasChildren)
        {
            _trail.Push(node);             // drill in, breadcrumbs extend
            await LoadChildrenOf(node);
        }
        else
        {
            Pick(node);                    // a leaf picks itself
        }
    }

    private void OnChooseThisClicked(object? sender, EventArgs e)
    {
        if (_trail.Count > 0) Pick(_trail.Peek());
    }

    private async void Pick(GeoNodeDto node)
    {
        _onPicked(node.Id, node.FullPath);
        await Navigation.PopAsync();
    }

    private async void OnUpClicked(object? sender, EventArgs e)
    {
        // The root stays on the trail, so Peek below always has a node.
        if (_trail.Count <= 1) return;
        _trail.Pop();
        await LoadChildrenOf(_trail.Peek());
    }

    private async void OnCancelClicked(object? sender, EventArgs e) => await Navigation.PopAsync();

    private async void OnRefreshing(object? sender, EventArgs e)
    {
        if (_trail.Count > 0) await LoadChildrenOf(_trail.Peek());
        // Cleared after the reload so the pull-to-refresh indicator stops.
        Refresh.IsRefreshing = false;
    }
}

/// <summary>One picker row: the node plus a flag saying whether drilling is possible.</summary>
public sealed class PickerRow(GeoNodeDto node)
{
    public GeoNodeDto Node { get; } = node;
    public string Name => Node.Name;
    public bool HasChildren => Node.HasChildren;
}
