namespace EucAppProject.Mobile.Services;

/// <summary>Сколько работы сейчас в полёте (HTTP-запросы): пока счётчик не ноль, приложение занято.</summary>
public static class WorkInFlight
{
    private static int _http;

    /// <summary>Запрос начат; Dispose — закончен.</summary>
    public static IDisposable HttpRequest()
    {
        Interlocked.Increment(ref _http);
        return new Done();
    }

    private sealed class Done : IDisposable
    {
        private int _done;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) Interlocked.Decrement(ref _http);
        }
    }
}
