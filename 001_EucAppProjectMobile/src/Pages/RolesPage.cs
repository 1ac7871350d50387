/*
 * Manages a community's member roles. It lists members with their roles, lets a tapped non-owner
 * be demoted or made owner, and lets users found by nickname be made moderators. The api client
 * and community given to the constructor are kept for every server call, and each call is keyed by
 * the community Id. One observable collection is bound to the RolesView layout once. Each change
 * is shown by reloading that collection from the server rather than editing it in place.
 */
#pragma warning disable
using System.Linq;

namespace EucAppProject.Mobile.Pages;

[global::Microsoft.Maui.Controls.Xaml.XamlCompilationAttribute(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
public partial class RolesPage : global::Microsoft.Maui.Controls.ContentPage
{
    private readonly global::EucAppProject.Mobile.Services.ApiClient _api;
    private readonly global::EucAppProject.Shared.CommunityDto _community;
    /// <summary>
    /// Set as RolesView's item source in the constructor. Only LoadRoles rewrites its contents, and
    /// OnAssignClicked reads it to skip existing members.
    /// </summary>
    private readonly global::System.Collections.ObjectModel.ObservableCollection<global::EucAppProject.Shared.RoleMemberDto> _roles = new();

    public RolesPage(global::EucAppProject.Mobile.Services.ApiClient api, global::EucAppProject.Shared.CommunityDto community)
    {
        InitializeComponent();
        _api = api;
        _community = community;
        global::Microsoft.Maui.Controls.BindableLayout.SetItemsSource(RolesView, _roles);
    }

    /// <summary>
    /// Runs on every appearance, so the list is also refreshed when returning to this page from
    /// another.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadRoles();
    }

    private async global::System.Threading.Tasks.Task LoadRoles()
    {
        var roles = await _api.GetRolesAsync(_community.Id);
        // Cleared before the null check, so a failed request leaves an empty list instead of stale
        // entries.
        _roles.Clear();
        if (roles != null)
            foreach (var r in roles)
                _roles.Add(r);
    }

    private async void OnMemberTapped(object sender, global::Microsoft.Maui.Controls.TappedEventArgs e)
    {
        if (sender is not global::Microsoft.Maui.Controls.Element el || el.BindingContext is not global::EucAppProject.Shared.RoleMemberDto m) return;
        // The owner cannot be changed from here; ownership moves only through the transfer branch
        // on another member.
        if (m.Role == "owner")
        {
            await DisplayAlert(global::EucAppProject.Mobile.Services.L.T("roles.owner.title"), global::EucAppProject.Mobile.Services.L.T("roles.owner.text"), global::EucAppProject.Mobile.Services.L.T("common.ok"));
            return;
        }
        var demote = global::EucAppProject.Mobile.Services.L.T("roles.sheet.demote");
        var transfer = global::EucAppProject.Mobile.Services.L.T("roles.sheet.transfer");
        var action = await DisplayActionSheet(m.Nickname, global::EucAppProject.Mobile.Services.L.T("common.cancel"), null, demote, transfer);
        // The sheet returns the chosen button's text, so the choice is found by comparing it with
        // the same localized strings. Cancel or dismissal matches neither and does nothing.
        if (action == demote)
        {
            if (await _api.SetRoleAsync(_community.Id, m.UserId, "none")) await LoadRoles();
            else await DisplayAlert(global::EucAppProject.Mobile.Services.L.T("roles.fail.title"), global::EucAppProject.Mobile.Services.L.T("roles.demote.fail"), global::EucAppProject.Mobile.Services.L.T("common.ok"));
        }
        else if (action == transfer)
        {
            // Transfer runs only after this confirmation; declining returns without any server
            // call.
            var confirm = await DisplayAlert(transfer, global::EucAppProject.Mobile.Services.L.F("roles.transfer.confirm", m.Nickname), global::EucAppProject.Mobile.Services.L.T("roles.transfer.btn"), global::EucAppProject.Mobile.Services.L.T("common.cancel"));
            if (!confirm) return;
            if (await _api.TransferOwnerAsync(_community.Id, m.UserId))
            {
                await DisplayAlert(global::EucAppProject.Mobile.Services.L.T("common.done"), global::EucAppProject.Mobile.Services.L.T("roles.transfer.done"), global::EucAppProject.Mobile.Services.L.T("common.ok"));
                // After a successful transfer the page is closed rather than reloaded.
                await Navigation.PopAsync();
            }
            else await DisplayAlert(global::EucAppProject.Mobile.Services.L.T("roles.fail.title"), global::EucAppProject.Mobile.Services.L.T("roles.transfer.fail"), global::EucAppProject.Mobile.Services.L.T("common.ok"));
        }
    }

    // Назначение модератора по нику: поиск пользователя → список → выбор.
    private async void OnAssignClicked(object sender, System.EventArgs e)
    {
        var q = NickEntry.Text?.Trim();
        // The trimmed query must have at least two characters: " Al " becomes "Al" and passes,
        // while "A" is rejected.
        if (string.IsNullOrWhiteSpace(q) || q.Length < 2)
        {
            await DisplayAlertAsync(global::EucAppProject.Mobile.Services.L.T("roles.assign.title"), global::EucAppProject.Mobile.Services.L.T("roles.assign.short"), global::EucAppProject.Mobile.Services.L.T("common.ok"));
            return;
        }
        var found = await _api.SearchUsersAsync(q, "name");
        // Null means the search failed; an empty result instead falls through to the no-candidates
        // alert below.
        if (found == null) { await DisplayAlertAsync(global::EucAppProject.Mobile.Services.L.T("roles.assign.title"), global::EucAppProject.Mobile.Services.L.T("roles.assign.search.fail"), global::EucAppProject.Mobile.Services.L.T("common.ok")); return; }
        // Уже состоящих в сообществе убираем из выбора — нечего назначать.
        var others = found.Where(u => !_roles.Any(r => r.UserId == u.Id)).Take(12).ToList();
        if (others.Count == 0) { await DisplayAlertAsync(global::EucAppProject.Mobile.Services.L.T("roles.assign.title"), global::EucAppProject.Mobile.Services.L.T("roles.assign.none"), global::EucAppProject.Mobile.Services.L.T("common.ok")); return; }
        var labels = global::EucAppProject.Mobile.Services.RoleAssignRules.Labels(others);
        var choice = await DisplayActionSheetAsync(global::EucAppProject.Mobile.Services.L.T("roles.assign.sheet.title"), global::EucAppProject.Mobile.Services.L.T("common.cancel"), null, labels.ToArray());
        // The index is used into others, so Labels must yield one label per user in the same
        // order. A dismissed sheet gives null, which is looked up as an empty string.
        var idx = labels.IndexOf(choice ?? "");
        if (idx < 0) return;
        if (await _api.SetRoleAsync(_community.Id, others[idx].Id, "moderator"))
        {
            // The entry is cleared only on success, so a failed attempt keeps the typed nickname
            // for a retry.
            NickEntry.Text = string.Empty;
            await LoadRoles();
        }
        else await DisplayAlertAsync(global::EucAppProject.Mobile.Services.L.T("roles.assign.title"), global::EucAppProject.Mobile.Services.L.T("roles.assign.fail"), global::EucAppProject.Mobile.Services.L.T("common.ok"));
    }

    private async void OnBackClicked(object sender, global::System.EventArgs e) => await Navigation.PopAsync();
}
