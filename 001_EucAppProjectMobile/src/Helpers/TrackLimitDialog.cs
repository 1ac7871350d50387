/*
 * When creating a ride hits the online-track limit, this fetches the user's online rides and
 * offers to move the one with the earliest StartedAt to the phone. If the user agrees, TrackMover
 * does the move, and its success decides the returned value.
 */
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace EucAppProject.Mobile.Helpers;

/// <summary>
/// Лимит онлайн-треков исчерпан (409 при создании поездки): предложить перенести самый старый
/// онлайн-трек на телефон, чтобы освободить место. true — место освободилось, старт можно повторить.
/// </summary>
public static class TrackLimitDialog
{
    public static async Task<bool> HandleAsync(Page page, ApiClient api, RideLimitInfo? info)
    {
        var rides = await api.GetRidesAsync();
        // A null list and an empty list both give null here, which leads to a plain notice with
        // nothing offered.
        var oldest = rides?.OrderBy(r => r.StartedAt).FirstOrDefault();
        var head = info is null ? L.T("tracklimit.body") : L.F("tracklimit.body.n", info.Current, info.Limit);
        if (oldest is null)
        {
            await page.DisplayAlert(L.T("tracklimit.title"), head, L.T("common.ok"));
            return false;
        }
        var move = await page.DisplayAlert(L.T("tracklimit.title"),
            head + "\n\n" + L.F("tracklimit.offer", oldest.Title, oldest.StartedAt.ToLocalTime().ToString("d MMM yyyy HH:mm")),
            L.T("tracklimit.move"), L.T("common.cancel"));
        if (!move) return false;
        var store = IPlatformApplication.Current?.Services.GetService<LocalTrackStore>();
        // With no LocalTrackStore among the app's services nothing can receive the track, so the
        // caller is told no room was freed.
        if (store is null) return false;
        var res = await new TrackMover(store, api).MoveCloudToLocalAsync(oldest.Id, oldest.Title, oldest.StartedAt);
        // Only a failed move shows its message; success returns true silently so the caller can
        // repeat the start.
        if (!res.Ok) await page.DisplayAlert(L.T("tracklimit.title"), res.Message, L.T("common.ok"));
        return res.Ok;
    }
}
