/*
 * Holds the identity of a wheel as read over BLE: the device name and the Device Information
 * strings. BleStd converts between 16-bit and full 128-bit characteristic uuids, lists which
 * characteristics count as identity, and turns raw characteristic bytes into bounded printable
 * text. WheelIdentity stores one string per IdField and drops factory placeholder values in Set.
 * From the stored fields it builds the title, the version line, the card rows and the log header
 * lines, all in the order of the BleStd.Identity table.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>
/// поля идентификации колеса: имя устройства и характеристики Device Information.
/// </summary>
public enum IdField { DeviceName, Manufacturer, Model, Serial, Firmware, Hardware, Software }

/// <summary>короткие uuid стандартных характеристик BLE.</summary>
public static class BleStd
{
    /// <summary>
    /// Tail of the Bluetooth base uuid: a 16-bit uuid becomes "0000" + short + this suffix.
    /// </summary>
    public const string Suffix = "-0000-1000-8000-00805f9b34fb";

    /// <summary>сервис Device Information.</summary>
    public const string DeviceInfoService = "180a";

    /// <summary>сервис Generic Access.</summary>
    public const string GenericAccessService = "1800";

    /// <summary>предельная длина прочитанного текста.</summary>
    public const int MaxLen = 64;

    /// <summary>
    /// Example: "2A24" gives "00002a24-0000-1000-8000-00805f9b34fb"; the argument must not be null
    /// because ToLowerInvariant is called on it.
    /// </summary>
    public static string Full(string short16) => "0000" + short16.ToLowerInvariant() + Suffix;

    /// <summary>короткий uuid любой формы: полный нижнего регистра или «2a24».</summary>
    public static string Short(string uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return "";
        var u = uuid.Trim().ToLowerInvariant();
        // Only a 36-character base-uuid form is cut down to its four hex digits, so
        // Short(Full("2a24")) is "2a24". Any other input comes back trimmed and lowercased, which
        // lets either form be compared with the Identity table.
        return u.Length == 36 && u.EndsWith(Suffix) && u.StartsWith("0000")
            ? u.Substring(4, 4) : u;
    }

    /// <summary>характеристики идентификации: короткий uuid, поле, ключ подписи.</summary>
    public static readonly (string Uuid, IdField Field, string Label)[] Identity =
    {
        ("2a00", IdField.DeviceName,   "wid.device_name"),
        ("2a29", IdField.Manufacturer, "wid.manufacturer"),
        ("2a24", IdField.Model,        "wid.model"),
        ("2a26", IdField.Firmware,     "wid.firmware"),
        ("2a25", IdField.Serial,       "wid.serial"),
        ("2a27", IdField.Hardware,     "wid.hardware"),
        ("2a28", IdField.Software,     "wid.software"),
    };

    public static bool IsIdentityChar(string uuid)
    {
        // Compares in short form, so a full uuid and a short uuid both match.
        var s = Short(uuid);
        foreach (var t in Identity) if (t.Uuid == s) return true;
        return false;
    }

    /// <summary>байты характеристики → текст: до первого нуля, как широковещательное имя.</summary>
    public static string Text(byte[] raw)
    {
        if (raw == null || raw.Length == 0) return "";
        // If there is no zero byte, the whole buffer is used.
        int end = raw.Length;
        for (int i = 0; i < raw.Length; i++)
            if (raw[i] == 0) { end = i; break; }
        // A zero in the first byte means empty text.
        if (end == 0) return "";
        string s;
        try
        {
            // The strict decoder throws on invalid UTF-8. The fallback then maps each byte to the
            // char with the same code, so bytes 0x4B 0xFF give "K" followed by 'ÿ' instead of
            // failing.
            s = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true)
                .GetString(raw, 0, end);
        }
        catch
        {
            var b = new System.Text.StringBuilder(end);
            for (int i = 0; i < end; i++) b.Append((char)raw[i]);
            s = b.ToString();
        }
        // управляющие символы убираем.
        var c = new System.Text.StringBuilder(s.Length);
        foreach (var ch in s) if (!char.IsControl(ch)) c.Append(ch);
        s = c.ToString().Trim();
        // The 64-char cap is applied after cleaning; TrimEnd removes a space left at the cut.
        if (s.Length > MaxLen) s = s.Substring(0, MaxLen).TrimEnd();
        return s;
    }
}

/// <summary>прочитанная с колеса идентификация: имя, производитель, модель,
/// серийник и версии.</summary>
public sealed class WheelIdentity
{
    public string DeviceName { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public string Serial { get; set; } = "";
    public string Firmware { get; set; } = "";
    public string Hardware { get; set; } = "";
    public string Software { get; set; } = "";

    /// <summary>заводские имена-заглушки: такие значения не сохраняются.</summary>
    public static readonly string[] Placeholders =
    {
        "Manufacturer Name", "Model Number", "Serial Number",
        "Firmware Revision", "Hardware Revision", "Software Revision",
        "Device Name", "System ID",
    };

    public static bool IsPlaceholder(string v)
    {
        // Blank input is not a placeholder; Set keeps it as it is.
        if (string.IsNullOrWhiteSpace(v)) return false;
        var s = v.Trim();
        foreach (var p in Placeholders)
            if (string.Equals(s, p, StringComparison.OrdinalIgnoreCase)) return true;
        // Also matches the name with " String" appended, compared ignoring case, e.g. "model
        // number string".
        foreach (var p in Placeholders)
            if (string.Equals(s, p + " String", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public void Set(IdField f, string value)
    {
        value = value ?? "";
        // A placeholder is stored as "", so HasAny, Rows and the log header treat that field as
        // unread.
        if (IsPlaceholder(value)) value = "";
        // An IdField value outside the listed cases is ignored.
        switch (f)
        {
            case IdField.DeviceName: DeviceName = value; break;
            case IdField.Manufacturer: Manufacturer = value; break;
            case IdField.Model: Model = value; break;
            case IdField.Serial: Serial = value; break;
            case IdField.Firmware: Firmware = value; break;
            case IdField.Hardware: Hardware = value; break;
            case IdField.Software: Software = value; break;
        }
    }

    public string Get(IdField f) => f switch
    {
        IdField.DeviceName => DeviceName,
        IdField.Manufacturer => Manufacturer,
        IdField.Model => Model,
        IdField.Serial => Serial,
        IdField.Firmware => Firmware,
        IdField.Hardware => Hardware,
        IdField.Software => Software,
        _ => "",
    };

    /// <summary>
    /// True when at least one field holds text.
    /// </summary>
    public bool HasAny =>
        DeviceName.Length + Manufacturer.Length + Model.Length + Serial.Length
        + Firmware.Length + Hardware.Length + Software.Length > 0;

    /// <summary>строка заголовка: производитель и модель, иначе имя устройства.</summary>
    public string Title
    {
        get
        {
            var m = Manufacturer; var mod = Model;
            // Example: Manufacturer "ABC" and Model "ABC 16" give "ABC 16", while Model "X1" gives
            // "ABC X1".
            if (mod.Length > 0 && m.Length > 0 &&
                mod.StartsWith(m, StringComparison.OrdinalIgnoreCase)) m = ""; // «KingSong KS-16X» — без повтора
            var s = (m + " " + mod).Trim();
            // With neither manufacturer nor model, the device name is used, and it may be empty
            // too.
            return s.Length > 0 ? s : DeviceName;
        }
    }

    /// <summary>прошивка/софт/аппаратура одной строкой через запятую;
    /// софт, совпадающий с прошивкой, не повторяем.</summary>
    public string VersionLine
    {
        get
        {
            var parts = new List<string>();
            if (Firmware.Length > 0) parts.Add(L.F("wid.ver.firmware", Firmware));
            // Software is shown only when it differs from the firmware, ignoring case.
            if (Software.Length > 0 &&
                !Software.Equals(Firmware, StringComparison.OrdinalIgnoreCase))
                parts.Add(L.F("wid.ver.software", Software));
            if (Hardware.Length > 0) parts.Add(L.F("wid.ver.hardware", Hardware));
            return string.Join(", ", parts);
        }
    }

    /// <summary>строки «подпись — значение» для карточки: только прочитанные поля.</summary>
    public IReadOnlyList<(string Label, string Value)> Rows()
    {
        var rows = new List<(string, string)>();
        // Rows follow the Identity table order (name, manufacturer, model, firmware, serial…), not
        // the enum order.
        foreach (var t in BleStd.Identity)
        {
            var v = Get(t.Field);
            if (v.Length > 0) rows.Add((L.T(t.Label), v));
        }
        return rows;
    }

    /// <summary>строки «#id …» для шапки лога: только прочитанные поля.</summary>
    public IReadOnlyList<string> LogHeaderLines()
    {
        var lines = new List<string>();
        foreach (var t in BleStd.Identity)
        {
            var u = t.Uuid;
            var f = t.Field;
            var v = Get(f);
            if (v.Length == 0) continue;
            // Example line: "#id 2a24 Model=X1"; any ';' in the value is replaced by a space.
            lines.Add($"#id {u} {f}={v.Replace(';', ' ')}");
        }
        return lines;
    }

    /// <summary>
    /// Copies every field, so clearing or setting the copy leaves this instance unchanged.
    /// </summary>
    public WheelIdentity Clone() => new()
    {
        DeviceName = DeviceName, Manufacturer = Manufacturer, Model = Model,
        Serial = Serial, Firmware = Firmware, Hardware = Hardware, Software = Software,
    };

    public void Clear()
    {
        DeviceName = Manufacturer = Model = Serial = Firmware = Hardware = Software = "";
    }
}
