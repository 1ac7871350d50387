using EucAppProject.Shared;
using Microsoft.AspNetCore.SignalR.Client;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Realtime-слой поверх API через SignalR (WebSocket). Один хаб на чат; подключается лениво,
/// переподключается сам; при каждом (пере)подключении возобновляет участие в группах
/// (комьюнити / DM), в которых состоит сейчас. Наружу — события по разговору.
/// </summary>
public class RealtimeService
{
    private readonly ApiClient _api;
    private HubConnection? _hub;
    private readonly HashSet<Guid> _communities = new();
    private readonly HashSet<Guid> _dms = new();
    private readonly object _sync = new();
    // Сериализация (пере)соединения: параллельные EnsureConnectedAsync (когда страницы открываются
    // одновременно) иначе каждый создавал свое _hub.StartAsync/RejoinAllAsync и плодил дублирующиеся
    // соединения/JoinGroup. Все ветки ниже под этой блокировкой.
    private readonly SemaphoreSlim _connectGate = new(1, 1);

    public RealtimeService(ApiClient api) => _api = api;

    // события по комьюнити-чату
    public event Action<Guid, MessageDto>? OnGroupMessage;
    public event Action<Guid, MessageDto>? OnGroupEdited;
    public event Action<Guid, long>? OnGroupDeleted;
    public event Action<Guid, long, ReactionSummary[]>? OnGroupReaction;
    public event Action<Guid, long, string>? OnGroupModStatus;   // сообщение промодерировано (pending|rejected)
    // события по личному чату (1-на-1 с другом)
    public event Action<Guid, DmMessageDto>? OnDmMessage;
    public event Action<Guid, DmMessageDto>? OnDmEdited;
    public event Action<Guid, long>? OnDmDeleted;
    public event Action<Guid, long, ReactionSummary[]>? OnDmReaction;
    public event Action<Guid, Guid, long>? OnDmRead;
    public event Action<Guid, Guid>? OnDmTyping;
    public event Action<string, string>? OnBroadcastNotice;  // всем: (заголовок, текст)
    /// Связь с сервером оборвалась — UI показывает баннер «нет связи».
    public event Action? OnLinkLost;
    /// Соединение (пере)поднялось и состояние восстановлено — UI догружает пропущенное.
    public event Action? OnRejoined;

    /// <summary>Связь с сервером поднята сейчас (false → баннер «нет связи»).</summary>
    public bool IsConnected => _hub?.State == HubConnectionState.Connected;

    /// <summary>
    /// Владелец сменился (выход/смена пользователя): закрыть соединение и забыть группы, чтобы
    /// новое подключение не переподключалось с чужим токеном и не джойнило чужие группы.
    /// </summary>
    public async Task ResetAsync()
    {
        // Taken under the same gate as connecting, so a reset cannot interleave with a
        // half-finished StartAsync and leave the old hub alive or re-created.
        await _connectGate.WaitAsync();
        try
        {
            lock (_sync)
            {
                _communities.Clear();
                _dms.Clear();
            }
            // The field is cleared before stopping, so any later EnsureConnectedCoreAsync builds a
            // fresh hub with the new owner's token instead of restarting this one.
            var hub = _hub;
            _hub = null;
            if (hub is not null)
            {
                // Stop and dispose failures are swallowed: the hub is already detached and a reset
                // must always finish and release the gate.
                try { await hub.StopAsync(); } catch { }
                try { await hub.DisposeAsync(); } catch { }
            }
        }
        finally
        {
            _connectGate.Release();
        }
    }

    // ---------- подключение ----------

    /// <summary>Потокобезопасная обёртка: сериализует (пере)соединения на _connectGate.</summary>
    private async Task EnsureConnectedAsync()
    {
        await _connectGate.WaitAsync();
        try { await EnsureConnectedCoreAsync(); }
        finally { _connectGate.Release(); }
    }

    private async Task EnsureConnectedCoreAsync()
    {
        // An existing hub is only restarted here when fully Disconnected; during Connecting or
        // Reconnecting, automatic reconnect owns it and this call returns without waiting.
        if (_hub is not null)
        {
            if (_hub.State == HubConnectionState.Disconnected)
                try
                {
                    await _hub.StartAsync();
                    // Group membership does not survive a new connection, so every remembered
                    // group is joined again before UI is told to reload.
                    await RejoinAllAsync();
                    OnRejoined?.Invoke();
                }
                catch { }
            return;
        }

        var url = ApiClient.BaseRoot + "/api/hubs/chat";
        _hub = new HubConnectionBuilder()
            .WithUrl(url, options =>
            {
                // The token is fetched on every connect and reconnect, so a refreshed token is
                // picked up without rebuilding the hub.
                options.AccessTokenProvider = async () => await _api.GetTokenAsync();
                options.Headers["X-App-Version"] = EucAppProject.Shared.AppInfo.ProjectVersion;
                var platform = AppPlatform.Current();
                // The platform header is sent only when the string is non-empty.
                if (platform.Length > 0)
                    options.Headers["X-App-Platform"] = platform;
            })
            .WithAutomaticReconnect(new InfiniteRetryPolicy())
            .Build();

        // Связь восстановлена: снова войти во все группы и дать UI догрузить пропущенное.
        _hub.Reconnected += async _ =>
        {
            // Each step is guarded separately so a failing rejoin still raises OnRejoined, and a
            // throwing subscriber cannot break the reconnect handler.
            try { await RejoinAllAsync(); } catch { }
            try { OnRejoined?.Invoke(); } catch { }
        };
        // Связь пропала (идёт переподключение или соединение закрыто) — UI показывает баннер.
        _hub.Reconnecting += _ => { try { OnLinkLost?.Invoke(); } catch { } return Task.CompletedTask; };
        // Closed fires only when reconnect gives up or the hub is stopped; with the infinite
        // policy that means a reset or an explicit stop.
        _hub.Closed += _ => { try { OnLinkLost?.Invoke(); } catch { } return Task.CompletedTask; };

        // Handlers are registered before StartAsync so no server message arriving right after the
        // handshake is lost.
        _hub.On<Guid, MessageDto>("GroupMessage", (cid, m) => { OnGroupMessage?.Invoke(cid, m); });
        _hub.On<Guid, MessageDto>("GroupEdited", (cid, m) => { OnGroupEdited?.Invoke(cid, m); });
        _hub.On<Guid, long>("GroupDeleted", (cid, id) => { OnGroupDeleted?.Invoke(cid, id); });
        _hub.On<Guid, long, string>("GroupModStatus", (cid, id, st) => { OnGroupModStatus?.Invoke(cid, id, st); });
        _hub.On<Guid, long, ReactionSummary[]>("GroupReaction", (cid, id, r) => { OnGroupReaction?.Invoke(cid, id, r); });

        _hub.On<Guid, DmMessageDto>("DmMessage", (cid, m) => { OnDmMessage?.Invoke(cid, m); });
        _hub.On<Guid, DmMessageDto>("DmEdited", (cid, m) => { OnDmEdited?.Invoke(cid, m); });
        _hub.On<Guid, long>("DmDeleted", (cid, id) => { OnDmDeleted?.Invoke(cid, id); });
        _hub.On<Guid, long, ReactionSummary[]>("DmReaction", (cid, id, r) => { OnDmReaction?.Invoke(cid, id, r); });
        _hub.On<Guid, Guid, long>("DmRead", (cid, uid, last) => { OnDmRead?.Invoke(cid, uid, last); });
        _hub.On<Guid, Guid>("DmTyping", (cid, uid) => { OnDmTyping?.Invoke(cid, uid); });

        _hub.On<string, string>("BroadcastNotice", (t, b) => { OnBroadcastNotice?.Invoke(t, b); });

        try
        {
            await _hub.StartAsync();
            // On first connect there is no OnRejoined: nothing was missed yet. A failure here
            // leaves the hub built but disconnected; automatic reconnect does not cover a failed
            // initial start, so the next Ensure call restarts it.
            await RejoinAllAsync();
        }
        catch
        {
            // сеть/токен недоступны — авто-переподключение добьёт позже
        }
    }

    /// <summary>Снова входит во все группы, в которых был (после (пере)подключения).</summary>
    private async Task RejoinAllAsync()
    {
        // Called both from locked paths and from the Reconnected event; it silently does nothing
        // unless connected.
        if (_hub is null || _hub.State != HubConnectionState.Connected) return;
        Guid[] dms, comms;
        // Snapshots under the lock so Join/Leave from other threads can change the sets while the
        // awaits below run.
        lock (_sync) { comms = _communities.ToArray(); dms = _dms.ToArray(); }

        foreach (var c in comms)
            try { await _hub.InvokeAsync("JoinCommunity", c); } catch { }
        foreach (var d in dms)
            try { await _hub.InvokeAsync("JoinDm", d); } catch { }
    }

    // ---------- присоединения к группам ----------

    // Join → EnsureConnectedAsync: гарантирует _hub до обращения и лениво поднимает соединение,
    // если страница чата открылась раньше первого подключения.

    /// <summary>Входит в комьюнити-группу (сообщения сообщества), запоминая её для переподключения.</summary>
    public async Task<bool> JoinCommunityAsync(Guid communityId)
    {
        // The id is remembered before connecting, so even if the connect or invoke fails, the
        // group is joined on the next reconnect.
        lock (_sync) _communities.Add(communityId);
        await EnsureConnectedAsync();
        if (IsConnected)
            try { await _hub!.InvokeAsync("JoinCommunity", communityId); return true; } catch { return false; }
        return false;
    }

    public async Task LeaveCommunityAsync(Guid communityId)
    {
        // Forgotten first, so a concurrent reconnect does not rejoin a group being left.
        lock (_sync) _communities.Remove(communityId);
        if (IsConnected)
            try { await _hub!.InvokeAsync("LeaveCommunity", communityId); } catch { }
    }

    /// <summary>Входит в личный чат с другом (DM), запоминая его для переподключения.</summary>
    public async Task<bool> JoinDmAsync(Guid conversationId)
    {
        lock (_sync) _dms.Add(conversationId);
        await EnsureConnectedAsync();
        if (IsConnected)
            try { await _hub!.InvokeAsync("JoinDm", conversationId); return true; } catch { return false; }
        return false;
    }

    public async Task LeaveDmAsync(Guid conversationId)
    {
        lock (_sync) _dms.Remove(conversationId);
        if (IsConnected)
            try { await _hub!.InvokeAsync("LeaveDm", conversationId); } catch { }
    }

    public async Task TypingDmAsync(Guid conversationId)
    {
        // Typing is best-effort: never connects on its own and drops the signal when offline.
        if (!IsConnected) return;
        try { await _hub!.InvokeAsync("TypingDm", conversationId); } catch { }
    }

    /// Пинком поднять связь после возврата в приложение: если соединение уже создано и есть
    /// комьюнити/DM-группы — EnsureConnected поднимает его; иначе ничего не делает.
    /// Фонового цикла переподключения нет — SignalR ведёт его сам.
    public Task EnsureAliveAsync()
    {
        bool watched;
        lock (_sync) watched = _communities.Count > 0 || _dms.Count > 0;
        // No hub means nothing was ever joined through this service; with no groups there is
        // nothing to keep alive.
        if (_hub is null || !watched) return Task.CompletedTask;
        return EnsureConnectedAsync();
    }

    private sealed class InfiniteRetryPolicy : IRetryPolicy
    {
        // Бесконечные попытки: первая сразу, затем через 2, 5 и 10 с, дальше раз в 30 с.
        public TimeSpan? NextRetryDelay(RetryContext ctx) => ctx.PreviousRetryCount switch
        {
            0 => TimeSpan.Zero,
            1 => TimeSpan.FromSeconds(2),
            2 => TimeSpan.FromSeconds(5),
            3 => TimeSpan.FromSeconds(10),
            _ => TimeSpan.FromSeconds(30),
        };
    }
}
