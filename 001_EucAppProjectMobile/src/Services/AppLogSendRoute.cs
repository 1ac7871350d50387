namespace EucAppProject.Mobile.Services;

/// <summary>Выбор сжатой отправки: после 404 на сжатую пачку сервер считается не принимающим gzip
/// на RecheckHours часов; успешный ответ на сжатую пачку снова включает сжатие.</summary>
public sealed class AppLogSendRoute
{
    public const int RecheckHours = 6;
    DateTime _gzMissingSinceUtc;
    readonly object _gate = new();

    public bool GzMissing { get; private set; }

    public bool UseGz(DateTime nowUtc)
    {
        lock (_gate)
            return !GzMissing || (nowUtc - _gzMissingSinceUtc).TotalHours >= RecheckHours;
    }

    /// <summary>true — сжатие не принято (404), пачку надо отправить без сжатия.</summary>
    public bool OnGzAnswer(int code, DateTime nowUtc)
    {
        lock (_gate)
        {
            // The 404 time is refreshed on every 404, so the RecheckHours window restarts each
            // time.
            if (code == 404) { GzMissing = true; _gzMissingSinceUtc = nowUtc; return true; }
            // Codes other than 404 or 2xx leave the gzip state unchanged.
            if (code is >= 200 and < 300) GzMissing = false;
            return false;
        }
    }
}
