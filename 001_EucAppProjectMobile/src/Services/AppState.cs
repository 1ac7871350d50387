using System;

namespace EucAppProject.Mobile.Services
{
    /// <summary>Состояние приложения для надписи на главной. Меняется только там, где меняется на самом деле: токен появился, подтвердили вход, запрос прошёл, запрос провалился. Не поллим — так статус не расходится с реальностью и не жрёт заряд.</summary>
    public sealed class AppState
    {
        /// <summary>Сколько секунд после провала запроса сервер считается недоступным.</summary>
        public const int FailQuietSeconds = 30;

        /// <summary>
        /// Every read and write of the sign-in flag, failure time and last-fired state goes through
        /// this lock; the event itself is raised outside it.
        /// </summary>
        private readonly object _gate = new();
        private bool _hasToken;
        /// <summary>
        /// MinValue means no failure is on record; the reachability check and the reset on sign-in
        /// both rely on that sentinel.
        /// </summary>
        private DateTime _failUtc = DateTime.MinValue;

        /// <summary>
        /// Both hooks can be replaced, so reachability and the quiet window can be driven without a
        /// real network or clock.
        /// </summary>
        public Func<bool> PlatformConnected { get; set; } = () => true;
        public Func<DateTime> NowUtc { get; set; } = () => DateTime.UtcNow;

        /// <summary>Сообщаем о любой смене видимого состояния.</summary>
        public event Action<AppLink>? Changed;
        /// <summary>
        /// The last state and known flag that were reported; Fire compares against them so
        /// subscribers see only real changes.
        /// </summary>
        private AppLink _last; private bool _known, _lastKnown;

        public bool HasToken { get { lock (_gate) return _hasToken; } }
        /// <summary>Проверяли ли уже вход. До проверки надпись не врёт «входа нет» — отображать: `_app.SignInKnown ? _app.Label() : "…"`.</summary>
        public bool SignInKnown { get { lock (_gate) return _known; } }
        /// <summary>Сервер доступен: провала не было или с него прошло не меньше <see cref="FailQuietSeconds"/> секунд.</summary>
        public bool ServerReachable { get { lock (_gate) return _failUtc == DateTime.MinValue || (NowUtc() - _failUtc).TotalSeconds >= FailQuietSeconds; } }
        /// <summary>
        /// Reachability is read under the lock, but the platform hook is called outside it.
        /// </summary>
        public bool Online => PlatformConnected() && ServerReachable;

        public AppLink State => !HasToken ? AppLink.NotSignedIn
                               : !Online  ? AppLink.SignedInOffline
                               : AppLink.SignedInOnline;

        /// <param name="has"><c>true</c> — вход есть.</param>
        public void SetToken(bool has)
        {
            lock (_gate)
            {
                // A call counts as a check even when the value is unchanged, so the first call
                // always flips SignInKnown and fires.
                _known = true;
                if (_hasToken != has)
                {
                    _hasToken = has;
                    // A new sign-in clears any earlier failure so the label goes straight to
                    // online.
                    if (has) _failUtc = DateTime.MinValue;
                }
            }
            Fire();
        }
        public void NoteServerOk() { lock (_gate) _failUtc = DateTime.MinValue; Fire(); }
        /// <summary>Запрос к серверу не прошёл: на <see cref="FailQuietSeconds"/> секунд сервер считается недоступным.</summary>
        public void NoteServerFail() { lock (_gate) _failUtc = NowUtc(); Fire(); }

        /// <summary>Переоценить состояние без нового события — например, когда истекло окно после провала.</summary>
        public void Poke() => Fire();
        private void Fire()
        {
            // State is computed before taking the lock because it locks internally through
            // HasToken and ServerReachable.
            var now = State;
            // A change in SignInKnown alone also fires, even if the visible link state is the
            // same.
            bool changed; lock (_gate) { changed = now != _last || _known != _lastKnown; _last = now; _lastKnown = _known; }
            if (changed) Changed?.Invoke(now);
        }

        public string ShortLabel() => State switch
        {
            AppLink.NotSignedIn    => L.T("appst.short_notsigned"),
            AppLink.SignedInOffline => L.T("appst.no_link"),
            _                      => L.T("appst.short_online"),
        };
        /// <summary>Символ для главной: входа нет — пусто, нет связи — наполовину, в сети — закрашенный.</summary>
        public string Icon() => State switch
        {
            AppLink.NotSignedIn    => "○",
            AppLink.SignedInOffline => "◒",
            _                      => "●",
        };

        /// <summary>Почему работа с сервером сейчас недоступна. <c>null</c> — всё доступно.</summary>
        public string? WhyUnavailable() => State switch
        {
            AppLink.NotSignedIn    => L.T("appst.need_login"),
            AppLink.SignedInOffline => L.T("appst.no_link"),
            _                      => null,
        };

        public bool CanGoOnline => State == AppLink.SignedInOnline;
    }
}
