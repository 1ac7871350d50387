namespace EucAppProject.Mobile.Services;

/// <summary>Локальный файловый журнал записей настроек колеса, без сети.</summary>
public static class WheelParamJournal
{
    public static string Line(DateTime utc, WheelParam p, int? was, int to, WheelWriteStatus st, int? echoed)
    {
        string word = st switch
        {
            WheelWriteStatus.Ok => "подтверждено",
            WheelWriteStatus.Mismatch => "колесо вернуло " + (echoed?.ToString() ?? "?"),
            WheelWriteStatus.NoEcho => "без подтверждения",
            WheelWriteStatus.SendFailed => "не отправлено",
            WheelWriteStatus.OutOfRange => "вне диапазона",
            WheelWriteStatus.ReadOnly => "только чтение",
            WheelWriteStatus.Sent => "отправлено (без эха)",
            _ => "запрещено",
        };
        // The fields are tab-separated in the same order as the header; an unknown previous value
        // is written as "?".
        return $"{utc.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)}\t{p.Id}\t{p.Title}\t{(was?.ToString() ?? "?")} -> {to}\t{word}";
    }

    public static string Header =>
        "# Журнал изменений настроек колеса. Время UTC.\n" +
        "# время\tid\tпараметр\tбыло -> стало\tрезультат\n";

    /// <summary>Дописать одну строку; перед первой строкой печатает заголовок. Сбой внутри проглочен:
    ///  без журнала запись уже уехала, и повторять её ради файла нельзя.</summary>
    public static void Append(string file, string line)
    {
        try
        {
            string dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The header is written only when the file does not yet exist, so it appears once, at
            // the top.
            if (!File.Exists(file)) File.WriteAllText(file, Header);
            // Lines end with "\n" on every platform, which keeps the file format the same across
            // devices.
            File.AppendAllText(file, line + "\n");
        }
        catch { }
    }

    public static string Read(string file)
    {
        // Missing or unreadable files both return an empty string, so the caller cannot tell the
        // two apart.
        try { return File.Exists(file) ? File.ReadAllText(file) : ""; } catch { return ""; }
    }
}

/// <summary>Пинг связи: запись в колесо уже считанного значения того же параметра.</summary>
public static class WheelPing
{
    /// <summary>
    /// The ping writes back the wheel's own current value for this parameter, so the setting itself
    /// stays unchanged.
    /// </summary>
    public const string ParamId = "brake"; // боковой наклон — единственный разрешённый пинг

    public static bool CanPing(bool enabled, SvState? s, bool connected, bool linkLost, out string why)
    {
        if (enabled == false) { why = L.T("wping.off"); return false; }
        if (connected == false) { why = L.T("wping.not_connected"); return false; }
        if (linkLost) { why = L.T("wping.link_lost"); return false; }
        if (s == null || s.HasSettings == false) { why = L.T("wping.no_settings"); return false; }
        if (Math.Abs(s.SpeedKmh) > WheelParams.MaxSpeedForWrite)
        {
            why = L.T("wping.moving"); return false;
        }
        var p = WheelParams.Find(ParamId);
        // Read accepts a null parameter and returns null, so the null check on p can come after
        // it.
        int? v = WheelParams.Read(p, s);
        if (p == null || v == null || WheelParams.InRange(p, v.Value) == false)
        {
            why = L.T("wping.implausible"); return false;
        }
        why = ""; return true;
    }

    /// <summary>Команда записи текущего значения. Нет настроек или значение не прочитано / вне диапазона — null.</summary>
    public static byte[] Command(SvState? s)
    {
        var p = WheelParams.Find(ParamId);
        if (p == null || s == null || s.HasSettings == false) return null;
        int? v = WheelParams.Read(p, s);
        if (v == null || WheelParams.InRange(p, v.Value) == false) return null;
        // Passing through Command again applies the writable check and the one-byte wire range
        // check.
        return WheelParams.Command(p, v.Value);
    }

    /// <summary>Пинг безвреден, если передаваемое значение совпадает с уже считанным из колеса.
    ///  Без настроек пинг не пускаем.</summary>
    public static bool IsHarmless(SvState? s, byte[] cmd)
    {
        if (cmd == null || cmd.Length != 3 || s == null || s.HasSettings == false) return false;
        var p = WheelParams.Find(ParamId);
        if (p == null) return false;
        int? v = WheelParams.Read(p, s);
        if (v == null) return false;
        // The command is harmless only if its value byte equals the current value's wire form, so
        // a stale command is rejected once the wheel's value changes.
        return WheelParams.ToWire(p, v.Value) == cmd[2];
    }

    public static string Explain => L.T("wping.explain");
}
