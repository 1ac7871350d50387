using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Понятный текст о сбое сетевого запроса: ответ с неожиданным кодом, пустой ответ,
/// таймаут, отсутствие связи или ошибка разбора.
/// </summary>
public static class NetFailText
{
    /// <summary>Сервер ответил, но кодом, которого не ждали.</summary>
    public static string Http(int status, long elapsedMs) =>
        L.F("netfail.http", status.ToString(System.Globalization.CultureInfo.InvariantCulture), status == 404 ? L.T("netfail.http.404") :
        status == 401 ? L.T("netfail.http.401") :
        status >= 500 ? L.T("netfail.http.5xx") : "", FormatMs(elapsedMs));

    /// <summary>Пустой ответ сервера.</summary>
    public static string Empty(long elapsedMs) =>
        L.F("netfail.empty", FormatMs(elapsedMs));

    /// <summary>У нас нет ответа: таймаут, обрыв, DNS — разводим, чтобы было видно, куда копать.</summary>
    public static string Of(Exception ex, long elapsedMs)
    {
        // Проходим по цепочке вложенных исключений до первого узнаваемого.
        for (var e = ex; e != null; e = e.InnerException)
        {
            // Cancellation is reported as a timeout, since HttpClient signals its timeout by
            // cancelling.
            if (e is TaskCanceledException || e is OperationCanceledException || e is TimeoutException)
                return L.F("netfail.timeout", FormatMs(elapsedMs));
            // Java exception types are matched by name, so Android network errors are recognised
            // without a platform reference.
            var t = e.GetType().Name;
            if (t == "SocketTimeoutException" || t == "InterruptedIOException")
                return L.F("netfail.timeout", FormatMs(elapsedMs));
            if (t == "UnknownHostException" || t == "ConnectException" || t == "NoRouteToHostException"
                || t == "SSLException" || t == "SSLHandshakeException")
                return L.F("netfail.nolink", t, FormatMs(elapsedMs));
            if (e is System.Net.Sockets.SocketException sx)
                return L.F("netfail.nolink", sx.SocketErrorCode, FormatMs(elapsedMs));
            if (e is System.Text.Json.JsonException) return L.F("netfail.parse", FormatMs(elapsedMs));
            // Only an HttpRequestException that carries a status is reported as an HTTP code; the
            // loop keeps going through the inner exceptions.
            if (e is System.Net.Http.HttpRequestException he && he.StatusCode is { } sc)
                return Http((int)sc, elapsedMs);
        }
        // An HttpRequestException with nothing recognisable inside still counts as a lost
        // connection.
        if (ex is System.Net.Http.HttpRequestException)
            return L.F("netfail.nolink", ex.GetType().Name, FormatMs(elapsedMs));
        // FormatMs example: 850 gives "850 ms" and 12345 gives "12.3 sec".
        return ex != null ? ex.GetType().Name + L.F("netfail.after", FormatMs(elapsedMs)) : L.T("netfail.unknown");
    }

    // Числа форматируются в инвариантной культуре, чтобы не зависеть от языка устройства.
    static string FormatMs(long ms) => ms < 1000
        ? ms.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + L.T("unit.ms")
        : (ms / 1000d).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " " + L.T("unit.sec");
}
