namespace EucAppProject.Mobile.Services;

/// <summary>Расшифровка кодов, с которыми рвётся BLE-соединение с колесом.</summary>
public static class BleDisconnectCode
{
    /// <summary>
    /// Lookups scan the table in order and stop at the first match, so a code listed twice would
    /// only ever give its first key. KnownCodes keeps this same order.
    /// </summary>
    private static readonly (int Code, string Key)[] Table =
    {
        (      8, "bledisc.timeout"),
        (      0, "bledisc.closed_no_reason"),
        (    147, "bledisc.android_no_answer"),
        (    133, "bledisc.android_generic"),
        (     19, "bledisc.wheel_closed"),
        (     22, "bledisc.phone_closed"),
        (     21, "bledisc.wheel_closed_power"),
        (     34, "bledisc.wheel_no_reply"),
        (     59, "bledisc.params_rejected"),
        (     62, "bledisc.not_established"),
        (      1, "bledisc.channel_failure"),
        (    256, "bledisc.cancelled"),
        (    257, "bledisc.android_bt_failure"),
    };

    /// <summary>Входит ли код в таблицу известных</summary>
    public static bool IsKnown(int code)
    {
        foreach (var row in Table)
            if (row.Code == code) return true;
        return false;
    }

    /// <summary>Расшифровка кода; для неизвестного <c>null</c></summary>
    public static string Name(int code)
    {
        foreach (var row in Table)
            if (row.Code == code)
                return L.T(row.Key);
        // Callers get null rather than placeholder text, so Describe can choose its own fallback.
        return null;
    }

    /// <summary>Строка для строки статуса: код и при возможности его расшифровка. Отрицательные коды пишутся без шестнадцатеричной записи.</summary>
    public static string Describe(int code)
    {
        var name = Name(code);
        if (name != null)
            return L.F("bledisc.describe", code, name);
        // Negative codes skip hex, because X2 on a negative int prints its two's-complement form,
        // for example FFFFFFFF for -1.
        if (code < 0)
            return L.F("bledisc.bare", code);
        // X2 pads to at least two hex digits: 5 gives "05", and 300 gives "12C".
        return L.F("bledisc.hex", code, code.ToString("X2"));
    }

    /// <summary>Все коды таблицы по порядку.</summary>
    public static IReadOnlyList<int> KnownCodes
    {
        get
        {
            var codes = new List<int>(Table.Length);
            foreach (var row in Table) codes.Add(row.Code);
            return codes;
        }
    }
}
