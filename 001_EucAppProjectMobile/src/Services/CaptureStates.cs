namespace EucAppProject.Mobile.Services;

/// <summary>Виды голосовых фраз захвата; у каждого свой переключатель в настройках (<see cref="CaptureVoice.All"/>).</summary>
public enum CaptureVoiceKind { StartStop, Captured, Reject, Territory, LeaveReturn, Holes }

/// <summary>Чего хочет оператор от захвата: выключен, идёт или на паузе.</summary>
public enum CaptureWishState { Off, Running, Paused }

/// <summary>Что известно о своей земле рядом; None — ещё ничего не говорили.</summary>
public enum TerritoryState { None, NoAnswer, Loaded, NoLandAtAll, NoneNearby }

/// <summary>Вид цели «Замкнуть»: старт сессии, своя земля (вылазка), свой след, край своей земли.</summary>
public enum CloseTargetKind { Start, OwnLand, Trace, Land }

/// <summary>Цель «Замкнуть»: вид, индекс точки следа, откуда петля (−1 — от старта), точка цели,
/// расстояние до неё и оценка площади петли.</summary>
public sealed record CloseTarget(CloseTargetKind Kind, int Index, double Lat, double Lon, double DistM, double AreaM2);

/// <summary>Почему «Замкнуть» не нашёл цели.</summary>
public enum CloseRefuseKind { NotRunning, NoStart, StartFar, BehindPause, BehindHole, LandBehindHole, AfterHole, Other }

/// <summary>
/// Отказ «Замкнуть»: вид, расстояние до старта (NaN — неизвестно), разрыв (с — по, время UTC),
/// прыжок через разрыв и длина петли (NaN — нет), размер последней слишком маленькой петли и порог.
/// </summary>
public sealed record CloseRefuse(CloseRefuseKind Kind, double StartGapM = double.NaN,
    DateTime PauseFromUtc = default, DateTime PauseToUtc = default,
    double PauseJumpM = double.NaN, double LoopM = double.NaN,
    double SmallLoopM2 = 0, double FloorM2 = 0)
{
    public static readonly CloseRefuse NotRunning = new(CloseRefuseKind.NotRunning);
}

/// <summary>Вердикт фильтра записи по одному фиксу.</summary>
public enum FixVerdict { Accepted, Accuracy, TooSoon, TooClose, TooFast }

/// <summary>Состояние записи трека: пишем или держим точки в карантине.</summary>
public enum TrackState { Recording, Quarantine }

/// <summary>Фаза отправки точек записи на сервер.</summary>
public enum SyncPhase { Idle, Sending, Sent, Failed, Offline }

/// <summary>Отправка точек: фаза, сколько ждёт в буфере, сколько ушло последней пачкой.</summary>
public sealed record SyncState(SyncPhase Phase, int Buffered, int LastSent);

/// <summary>Шаг запуска страницы: первый вход, повтор оболочки (пропустить) или перестройка на живом подключении.</summary>
public enum StartupStep { Full, Skip, Rebuild }
