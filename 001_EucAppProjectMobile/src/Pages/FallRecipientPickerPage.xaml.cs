using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using EucAppProject.Mobile.Services;
using static EucAppProject.Mobile.Services.FallAlertSettings;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Multi-select picker for fall-alert recipients, shown modally as a full-screen CollectionView with one switch per recipient.
/// </summary>
public partial class FallRecipientPickerPage : ContentPage
{
    /// <summary>A recipient plus whether this picker shows it as chosen.</summary>
    public sealed class Row : INotifyPropertyChanged
    {
        private bool _selected;
        public Guid Id { get; init; }
        public string Name { get; init; } = "";
        public bool Selected { get => _selected; set { if (_selected != value) { _selected = value; OnChanged(nameof(Selected)); } } }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    private readonly ObservableCollection<Row> _rows = new();
    private TaskCompletionSource<List<FallRecipient>?>? _tcs;
    private bool _completed;

    private FallRecipientPickerPage(string title, IEnumerable<FallRecipient> options, ISet<Guid> selectedIds)
    {
        InitializeComponent();
        TitleLabel.Text = title;
        foreach (var o in options)
            _rows.Add(new Row { Id = o.Id, Name = o.Name, Selected = selectedIds.Contains(o.Id) });
        ItemsView.ItemsSource = _rows;
        // With no options, the empty message takes the CollectionView's grid row in its place.
        EmptyLabel.IsVisible = _rows.Count == 0;
        ItemsView.IsVisible = _rows.Count > 0;
    }

    /// <summary>
    /// Pushes the picker modally and returns the chosen recipients (possibly an empty list), or <c>null</c> if the user backed out — so a caller
    /// can tell "they chose nothing" apart from "they walked away".
    /// </summary>
    public static async Task<List<FallRecipient>?> PickAsync(
        INavigation nav, string title, IEnumerable<FallRecipient> options, IEnumerable<Guid> alreadySelected)
    {
        // Copied into a set so each row's membership check is a hash lookup.
        var page = new FallRecipientPickerPage(title, options, new HashSet<Guid>(alreadySelected));
        page._tcs = new TaskCompletionSource<List<FallRecipient>?>();
        await nav.PushModalAsync(page);
        return await page._tcs.Task;
    }

    private async void OnDoneClicked(object? sender, EventArgs e)
    {
        // Builds new recipients from the rows, so switches toggled here never change the caller's
        // objects.
        var chosen = _rows.Where(r => r.Selected).Select(r => new FallRecipient(r.Id, r.Name)).ToList();
        await CompleteAsync(chosen);
    }

    private async void OnCancelClicked(object? sender, EventArgs e) => await CompleteAsync(null);
    /// <summary>
    /// Returning true stops the platform from popping the page itself; CompleteAsync pops it and
    /// resolves the task with null, the same as the header back button.
    /// </summary>
    protected override bool OnBackButtonPressed() { CompleteAsync(null); return true; }

    private async Task CompleteAsync(List<FallRecipient>? result)
    {
        // Done, the header back button and the hardware back button can all fire before the pop
        // finishes; the flag lets only the first one pop and set the result.
        if (_completed) return;
        _completed = true;
        // Any pop failure is swallowed, so the awaiting caller still gets a result instead of
        // waiting forever.
        try { await Navigation.PopModalAsync(); } catch { }
        _tcs?.TrySetResult(result);
    }
}
