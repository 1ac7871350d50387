using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

#if WINDOWS
#endif

namespace EucAppProject.Mobile.Pages;

public partial class CommunityChatPage : ContentPage
{
    private async Task LoadFromServerCoreAsync(bool opening)
    {
        int gen = _feed.Generation;
        int staleGen = _feed.StaleGen;
        bool hadVisibleMessages = _inGroup && _rt is { IsConnected: true };
        bool wasOpening = opening;

        try
        {
            var meTask = _meChecked ? Task.FromResult<MeResponse?>(null) : _api.GetMeAsync();
            var msgsTask = _api.GetMessagesAsync(_community.Id, _currentTopicId, null, 41);
            var readStateTask = opening
                ? _api.GetUnreadStateAsync(_community.Id)
                : Task.FromResult<UnreadResponse?>(null);
            await Task.WhenAll(meTask, msgsTask, readStateTask);
            if (gen != _feed.Generation) return;

            if (!_meChecked && meTask.Result is { } me)
            {
                _meChecked = true;
                if (_myUserId is not { } oldOwner || oldOwner != me.Id)
                {
                    _myUserId = me.Id;
                    _feed.Reset(Key(), stale: false);
                    gen = _feed.Generation;
                    opening = true;
                }
                ChatCache.EnsureOwner(me.Id);
            }
            _feed.Owner = _myUserId;

            var msgs = msgsTask.Result;
            if (msgs is null)
            {
                // сеть упала: покажем то, что успели подтянуть из кэша (или пусто)
                _feed.ShowWhatWeHave();
                return;
            }
            UnreadResponse? readState = readStateTask.Result;
            if (opening && !wasOpening)
            {
                readState = await _api.GetUnreadStateAsync(_community.Id);
                if (gen != _feed.Generation) return;
            }

            long? readWatermark = readState is { LastReadId: > 0 } unread ? unread.LastReadId : null;
            await _feed.ApplyServerAsync(
                msgs.Select(m => ChatMsg.From(m, _myUserId)).ToList(),
                readWatermark,
                force: opening,
                appliedGen: hadVisibleMessages ? staleGen : null);
        }
        catch (Exception ex)
        {
            AppLog.Warn("CHAT", $"сообщество: лента не загрузилась: {ex.GetType().Name}");
            if (gen == _feed.Generation) _feed.ShowWhatWeHave();
        }
        finally
        {
            if (gen == _feed.Generation) SetBusy(false);
        }
    }
}
