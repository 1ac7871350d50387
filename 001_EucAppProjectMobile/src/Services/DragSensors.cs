using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Датчики телефона для драга: GPS, акселерометр, барометр. Одна подписка за раз.</summary>
public interface IDragSensors
{
    bool Supported { get; }
    bool HasAccel { get; }
    bool HasRotation { get; }
    bool HasBaro { get; }
    string PhoneModel { get; }
    string Android { get; }
    /// <summary>Монотонное время датчиков, сек.</summary>
    double NowSec();
    /// <summary>Запустить датчики для приёмника; false — не вышло, причина в <see cref="Why"/>.</summary>
    bool Start(IDragSensorSink sink, bool gpsOnly = false);
    string Why { get; }
    void Stop();
    /// <summary>Остановить, только если датчики держит этот приёмник.</summary>
    void StopFor(IDragSensorSink sink);
    void Beep();
    double SensorLagShare { get; }
}

/// <summary>Приёмник отсчётов датчиков.</summary>
public interface IDragSensorSink
{
    void OnGps(DragGps g);
    /// <summary>e, n — горизонтальное ускорение на восток и север (нет поворота — null); magnitude — модуль.</summary>
    void OnAcc(double t, double? e, double? n, double magnitude);
    void OnBaro(DragBaro b);
}

/// <summary>Фоновый приёмник: экран драга забирает у него датчики.</summary>
public interface IDragBackgroundSink
{
    void OnPreempted();
}

/// <summary>Колесо для драга: кадр скорости и заряда, и что это за колесо.</summary>
public interface IDragWheelSource
{
    DragWheel? Poll(double now);
    bool Live { get; }
    string Address { get; }
    string Title { get; }
}
