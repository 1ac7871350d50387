namespace EucAppProject.Mobile.Services;

/// <summary>Карточка подключения, что собирает <see cref="ConnectView.Card"/>.</summary>
public sealed record ConnectCard(ConnectKind Kind, string Title, string Status, string Note, string Button, ConnectAction Action)
{
    /// <summary>Колесо на связи — зелёная карточка.</summary>
    public bool Green => Kind == ConnectKind.Online;
    /// <summary>Ждём, подключаемся или связь потеряна — жёлтая.</summary>
    public bool Amber => Kind is ConnectKind.Waiting or ConnectKind.Connecting or ConnectKind.Lost;
    /// <summary>Главная кнопка залита (действие вперёд), а не контурная (отмена и разрыв).</summary>
    public bool Filled => Action is ConnectAction.Search or ConnectAction.ConnectLast;
}

/// <summary>Снимок состояния связи, из которого строится карточка подключения.</summary>
public sealed class ConnectInput
{
    public bool Supported { get; init; }
    public bool AdapterOn { get; init; }
    public bool Connecting { get; init; }
    public string? ConnectingName { get; init; }
    /// <summary>Этап подключения словами.</summary>
    public string? Stage { get; init; }
    public bool Connected { get; init; }
    public bool LinkLost { get; init; }
    public bool HasLive { get; init; }
    /// <summary>Райдер хочет это колесо (ждём его в эфире).</summary>
    public bool Wanted { get; init; }
    public bool Waiting { get; init; }
    /// <summary>Ожидание свежее (колесо недавно было на связи).</summary>
    public bool WaitFresh { get; init; }
    public double WaitSec { get; init; }
    /// <summary>Когда следующая попытка, словами.</summary>
    public string? Retry { get; init; }
    public string? ConnectedTitle { get; init; }
    public string? WishTitle { get; init; }
    public string? LastTitle { get; init; }
    /// <summary>Сколько колёс сохранено.</summary>
    public int Known { get; init; }
    public int? Rssi { get; init; }
    public bool Scanning { get; init; }
    public bool ScanBroken { get; init; }
}
