using System.Globalization;
using System.Text;

namespace EucAppProject.Mobile.Services;

public static class OverlayExport
{
    /// <summary>
    /// Every parse and format uses the invariant culture, so "12.5" and dates read the same on any
    /// device locale; a comma-decimal culture would otherwise reject such values.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Число ячеек, заданное вручную для колеса, по адресу устройства.
    // В файл журнала оно не попадает; подставляет его приложение.
    public static Func<string, int>? ManualCellsFor { get; set; }

    // Число ячеек из прежних настроек; вызывается один раз на чтение.
    public static Func<int>? LegacyCells { get; set; }

    // Читает журнал поездки: заголовки «#», метки GPS, события, ШИМ у предела,
    // IMU, сырые кадры F и готовые снимки D старых журналов. Кадры F разбирает
    // тот же маршрутизатор протоколов, что и вживую; часами ему служат
    // миллисекунды журнала.
    public static TelemetryLog Read(string text, string source = "")
    {
        // Source is the only field set when the text is null or empty.
        var log = new TelemetryLog { Source = source };
        if (string.IsNullOrEmpty(text)) return log;
        // Removing CR makes CRLF logs split like LF ones; a trailing newline leaves an empty last
        // element, which the second pass skips.
        var lines = text.Replace("\r", "").Split('\n');
        bool raw = false;
        string address = "";
        // This pass only reads headers and detects raw frames, because the router needs the device
        // name and address before any frame is pushed.
        foreach (var ln in lines)
        {
            if (ln.StartsWith("#started "))
            {
                // Substring(9) drops the "#started " prefix. If parsing fails, u stays default, so
                // StartedUtc stays default and Gpx falls back to the current time.
                DateTime.TryParse(ln.Substring(9), Inv,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var u);
                log.StartedUtc = u;
            }
            else if (ln.StartsWith("#device "))
            {
                // The name runs up to " addr=" when that follows it, otherwise to the end of the
                // line; "#device name=W1 addr=01" gives name "W1" and address "01".
                int ni = ln.IndexOf("name=", StringComparison.Ordinal);
                if (ni >= 0)
                {
                    int end = ln.IndexOf(" addr=", ni, StringComparison.Ordinal);
                    log.DeviceName = end > ni ? ln.Substring(ni + 5, end - ni - 5)
                                              : ln.Substring(ni + 5);
                }
                // The address is searched independently of the name. A later #device line without
                // addr= keeps the previous address.
                int ai = ln.IndexOf(" addr=", StringComparison.Ordinal);
                if (ai >= 0) address = ln.Substring(ai + 6).Trim();
                log.DeviceAddress = address;
            }
            else if (ln.StartsWith("#columns ")
                && ln.Contains(WheelSniffLog.PwmNearHeader, StringComparison.Ordinal))
                log.PwmNearKnown = true;
            else if (!raw && ln.Length > 2 && ln[0] != '#')
            {
                // A data line with at least four fields and type F marks the whole log as raw;
                // once raw is set, this check is skipped.
                var p = ln.Split(';');
                if (p.Length > 3 && p[1] == "F") raw = true;
            }
        }
        // FromRawFrames later decides whether D lines are read and which rate Json reports.
        log.FromRawFrames = raw;
        // The router exists only for raw logs; without it, F lines are skipped.
        var router = raw ? new WheelProtocolRouter() : null;
        if (router != null)
        {
            // имя для разбора — то же BestName, что и вживую, иначе живой и
            // офлайн-разбор могли бы выбрать разные семейства; ручное число
            // ячеек — по адресу устройства
            var name = WheelCells.BestName(log.DeviceName, null, null);
            router.SetBleName(name);
            int manual = 0;
            // A hook that is unset or throws yields 0, so a failing callback cannot abort reading
            // the log.
            try { manual = ManualCellsFor?.Invoke(address) ?? 0; } catch { manual = 0; }
            int legacy = 0;
            try { legacy = LegacyCells?.Invoke() ?? 0; } catch { legacy = 0; }
            // The router receives three candidate cell counts: the manual one, the one derived
            // from the name, and the legacy one.
            router.SetCellsContext(manual, WheelCells.FromBleName(name), legacy);
        }
        // Разбор берёт время из Clock. Для журнала это миллисекунды кадра от
        // условной эпохи: важна лишь разница между кадрами.
        long clockMs = 0;
        // The epoch is arbitrary; only the differences between the Clock values of successive
        // frames carry meaning.
        var epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The lambda captures clockMs itself, so the value assigned just before each Push is the
        // time the router sees.
        if (router != null) router.Clock = () => epoch.AddMilliseconds(clockMs);
        // last holds the router's previous LiveUtc; a sample is added only when that stamp
        // changes, so frames that don't update the live state add nothing.
        DateTime last = DateTime.MinValue;
        // Until the first G line, lastLat is NaN, so no sample gets coordinates.
        double lastLat = double.NaN, lastLon = double.NaN;
        double? lastSog = null; long lastGpsMs = long.MinValue;
        foreach (var ln in lines)
        {
            if (ln.Length == 0 || ln[0] == '#') continue;
            var p = ln.Split(';');
            // Data lines must begin with an integer millisecond field; anything else is skipped.
            // Inside the switch, break and continue both end the iteration, since nothing follows
            // the switch.
            if (p.Length < 2 || !long.TryParse(p[0], NumberStyles.Integer, Inv, out var ms)) continue;
            switch (p[1])
            {
                case "G":
                    // The G layout is ms;G;lat;lon with an optional fifth SOG field. Bad
                    // coordinates leave the previous fix untouched.
                    if (p.Length < 4 || !double.TryParse(p[2], NumberStyles.Float, Inv, out var la)
                        || !double.TryParse(p[3], NumberStyles.Float, Inv, out var lo)) break;
                    lastLat = la; lastLon = lo; lastGpsMs = ms;
                    // SOG стоит последним; в журналах старой версии его нет —
                    // тогда скорость по GPS неизвестна.
                    lastSog = p.Length < 5
                        || !double.TryParse(p[4], NumberStyles.Float, Inv, out var sog)
                        ? null : sog;
                    // снимки без координат, записанные не раньше 1,5 с до метки,
                    // получают её задним числом
                    for (int bi = log.Samples.Count - 1; bi >= 0; bi--)
                    {
                        var prev = log.Samples[bi];
                        // The walk goes newest first and stops at the first sample that already
                        // has coordinates or is more than 1500 ms older than the fix. Example:
                        // samples at 1000, 2000 and 2600 without coordinates and a fix at 3200
                        // fill 2600 (600 ms) and 2000 (1200 ms), then stop at 1000 (2200 ms).
                        if (prev.Lat != null || ms - prev.Ms > 1500) break;
                        prev.Lat = la; prev.Lon = lo; prev.GpsKmh = lastSog;
                    }
                    continue;
                case "E":
                    if (p.Length < 3) break;
                    // Only the third field is kept as the mark text; anything after a further ';'
                    // is dropped.
                    log.Marks.Add((ms, p[2]));
                    continue;
                case "P":
                    // The value must parse and lie in 0..100, but only the timestamp is stored.
                    if (p.Length < 3 || !int.TryParse(p[2], NumberStyles.Integer, Inv, out var pp)
                        || pp < 0 || pp > 100) break;
                    log.PwmNear.Add(ms);
                    continue;
                case "I":
                    // All four integers must parse, and the first two must be non-negative; the
                    // last two may be negative.
                    if (p.Length < 6
                        || !int.TryParse(p[2], NumberStyles.Integer, Inv, out var imuN)
                        || !int.TryParse(p[3], NumberStyles.Integer, Inv, out var imuW)
                        || !int.TryParse(p[4], NumberStyles.Integer, Inv, out var imuR)
                        || !int.TryParse(p[5], NumberStyles.Integer, Inv, out var imuJ)
                        || imuN < 0 || imuW < 0) break;
                    log.Imu.Add(new ImuSample
                    {
                        Ms = ms, N = imuN, WobMg = imuW, RotMrad = imuR, RotJMrad = imuJ
                    });
                    continue;
                case "F":
                    if (router == null || p.Length < 4) break;
                    // Odd length or a non-hex digit makes FromHex return null, so the frame is
                    // skipped and the clock is not advanced.
                    var pkt = FromHex(p[3]); if (pkt == null) break;
                    // The clock must be set before Push, because parsing reads the time through
                    // Clock.
                    clockMs = ms;
                    router.Push(pkt);
                    var liveStamp = router.State.LiveUtc;
                    // No sample is added while the protocol is unrecognised, before any live state
                    // exists, or when the live stamp has not moved since the last sample.
                    if (!router.Recognized || !router.State.HasLive
                        || liveStamp == last) continue;
                    last = liveStamp;
                    // A fix counts only if it is at most 5000 ms old: with a fix at 10000, a frame
                    // at 15000 gets coordinates and one at 15001 does not.
                    bool gpsFresh = ms - lastGpsMs <= 5000;
                    var snap = Snapshot(router.State, ms,
                        gpsFresh ? lastLat : double.NaN, gpsFresh ? lastLon : double.NaN,
                        gpsFresh ? lastSog : null);
                    // напряжение пакета ещё неизвестно — 0 V вместо ложного значения
                    if (!router.State.PackVoltsKnown)
                    {
                        snap.VoltageV = 0;
                        log.VoltsUnknown = true;
                    }
                    log.Samples.Add(snap);
                    continue;
                // When raw frames are present, D lines match no case and are ignored.
                case "D"
                    // готовые снимки старых журналов; рядом с сырыми кадрами не читаются
                    when !raw && p.Length >= 3:
                    var d = p.Skip(2).ToArray();
                    if (d.Length >= 7)
                    {
                        var s = new TelemetrySample { Ms = ms };
                        // D turns unparsable fields into 0 rather than rejecting the line.
                        s.VoltageV = D(d[0]);
                        s.SpeedKmh = D(d[1]);
                        s.BatteryA = D(d[2]);
                        s.PhaseA = D(d[3]);
                        s.TempC = D(d[4]);
                        s.PwmPercent = D(d[5]);
                        // The cast truncates a fractional meter count toward zero.
                        s.TotalMeters = (long)D(d[6]);
                        // An optional eighth field "u" flags the voltage as unknown.
                        if (d.Length >= 8 && d[7] == "u")
                        {
                            // — вольт неизвестен.
                            s.VoltageV = 0;
                            log.VoltsUnknown = true;
                        }
                        // The same 5000 ms freshness rule as for raw frames applies, plus a check
                        // that any fix exists.
                        if (!double.IsNaN(lastLat) && ms - lastGpsMs <= 5000)
                        {
                            s.Lat = lastLat; s.Lon = lastLon;
                            // — скорость по GPS из последней метки.
                            s.GpsKmh = lastSog;
                        }
                        log.Samples.Add(s);
                    }

                    continue;
            }
        }
        return log;
    }

    /// <summary>
    /// Copies the router's current values; coordinates and GPS speed are set only when lat is not
    /// NaN, and lon is taken as its pair.
    /// </summary>
    static TelemetrySample Snapshot(SvState st, long ms, double lat, double lon,
        double? gpsKmh = null)
    {
        var s = new TelemetrySample
        {
            Ms = ms,
            VoltageV = st.VoltageV,
            SpeedKmh = st.SpeedKmh,
            PwmPercent = st.PwmPercent,
            BatteryA = st.BatteryA,
            PhaseA = st.PhaseA,
            TempC = st.TempC,
            TotalMeters = st.TotalMeters
        };
        if (!double.IsNaN(lat)) { s.Lat = lat; s.Lon = lon; s.GpsKmh = gpsKmh; }
        return s;
    }

    /// <summary>
    /// Returns 0 for empty or non-numeric text, so missing values look like real zeros.
    /// </summary>
    static double D(string s) =>
        double.TryParse(s, NumberStyles.Float, Inv, out var v) ? v : 0;

    /// <summary>
    /// Two hex digits per byte, so "0A1F" becomes {0x0A, 0x1F}. A non-hex pair makes Convert.ToByte
    /// throw, which is caught and returned as null.
    /// </summary>
    static byte[]? FromHex(string h)
    {
        if (string.IsNullOrEmpty(h) || h.Length % 2 != 0) return null;
        try
        {
            var r = new byte[h.Length / 2];
            for (int i = 0; i < r.Length; i++)
                r[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            return r;
        }
        catch { return null; }
    }

    /// <summary>Сдвиг журнала к клипу: <c>video = log + offset</c>.
    /// Вспышка в клипе совмещается с меткой синхронизации журнала.</summary>
    public static long OffsetMs(TelemetryLog log, double videoFlashSec)
        => (long)Math.Round(videoFlashSec * 1000.0)
           - (log.SyncMarkMs ?? 0);

    // Снимки во времени клипа: 0 — первый кадр; всё, что было до начала
    // клипа, отбрасывается.
    static IEnumerable<(long Ms, TelemetrySample S)> Shifted(TelemetryLog log,
        long offsetMs)
    {
        // Evaluated lazily in log order. With offset -3000, a sample at 2500 lands at -500 and is
        // dropped, while one at 4200 lands at 1200.
        foreach (var s in log.Samples)
        {
            var t = s.Ms + offsetMs;
            if (t < 0) continue;
            yield return (t, s);
        }
    }

    // ---------------- CSV ----------------
    public static string Csv(TelemetryLog log, long offsetMs = 0)
    {
        // пустые ячейки координат там, где GPS нет: «NaN» ломает разбор в таблицах.
        var sb = new StringBuilder();
        // The header names eleven columns, in the same order as the values appended per row.
        sb.Append("time_s,lat,lon,speed_kmh,voltage_v,pwm_pct,current_a,phase_a,")
          .Append("temp_c,power_w,distance_m\n");
        foreach (var (ms, s) in Shifted(log, offsetMs))
        {
            // Speed is written as an absolute value, so reverse travel shows as positive. Missing
            // coordinates leave their cells empty, and power comes from the sample's PowerW.
            sb.Append((ms / 1000.0).ToString("F2", Inv)).Append(',')
              .Append(s.Lat?.ToString("F6", Inv) ?? "").Append(',')
              .Append(s.Lon?.ToString("F6", Inv) ?? "").Append(',')
              .Append(Math.Abs(s.SpeedKmh).ToString("F2", Inv)).Append(',')
              .Append(s.VoltageV.ToString("F2", Inv)).Append(',')
              .Append(s.PwmPercent.ToString("F1", Inv)).Append(',')
              .Append(s.BatteryA.ToString("F2", Inv)).Append(',')
              .Append(s.PhaseA.ToString("F1", Inv)).Append(',')
              .Append(s.TempC.ToString("F1", Inv)).Append(',')
              .Append(s.PowerW.ToString("F0", Inv)).Append(',')
              .Append(s.TotalMeters.ToString(Inv)).Append('\n');
        }
        return sb.ToString();
    }

    // ---------------- GPX (+расширения euc:t) ----------------
    public static string Gpx(TelemetryLog log, long offsetMs = 0)
    {
        // Point times are the log start plus the shifted milliseconds, so the offset also moves
        // the GPX wall-clock times; without a start header the current UTC time is used.
        var epoch = log.StartedUtc == default ? DateTime.UtcNow : log.StartedUtc;
        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        sb.Append("<gpx version=\"1.1\" creator=\"EUC Community\" ")
          .Append("xmlns=\"http://www.topografix.com/GPX/1/1\" ")
          .Append("xmlns:euc=\"https://euc-tracks.example/gpx/euc/1\">\n");
        // Xml escapes only &, < and >, which is enough for element text such as the track name.
        sb.Append("  <trk><name>").Append(Xml(log.DeviceName)).Append("</name><trkseg>\n");
        foreach (var (ms, s) in Shifted(log, offsetMs))
        {
            // Samples without coordinates are left out of the GPX but still appear in the other
            // formats.
            if (s.Lat == null || s.Lon == null) continue;
            sb.Append("    <trkpt lat=\"").Append(s.Lat.Value.ToString("F6", Inv))
              .Append("\" lon=\"").Append(s.Lon.Value.ToString("F6", Inv)).Append("\">");
            // The literal Z relies on epoch being UTC, which the parse with AdjustToUniversal or
            // DateTime.UtcNow provides.
            sb.Append("<time>").Append(epoch.AddMilliseconds(ms).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", Inv))
              .Append("</time>");
            sb.Append("<extensions><euc:t>")
              .Append("<euc:speed>").Append(Math.Abs(s.SpeedKmh).ToString("F2", Inv)).Append("</euc:speed>")
              .Append("<euc:pwm>").Append(s.PwmPercent.ToString("F1", Inv)).Append("</euc:pwm>")
              .Append("<euc:volt>").Append(s.VoltageV.ToString("F2", Inv)).Append("</euc:volt>")
              .Append("<euc:amp>").Append(s.BatteryA.ToString("F2", Inv)).Append("</euc:amp>")
              .Append("<euc:temp>").Append(s.TempC.ToString("F1", Inv)).Append("</euc:temp>")
              .Append("</euc:t></extensions>");
            sb.Append("</trkpt>\n");
        }
        sb.Append("  </trkseg></trk>\n</gpx>\n");
        return sb.ToString();
    }

    // ---------------- SRT (субтитры) ----------------
    public static string Srt(TelemetryLog log, long offsetMs = 0)
    {
        var sb = new StringBuilder();
        int i = 0;
        // Cue numbers start at 1 and follow the order of PerSecond.
        foreach (var (from, to, s) in PerSecond(log, offsetMs))
        {
            i++;
            sb.Append(i).Append('\n');
            sb.Append(SrtTime(from)).Append(" --> ").Append(SrtTime(to)).Append('\n');
            sb.Append(Line(s)).Append("\n\n");
        }
        return sb.ToString();
    }

    // ---------------- ASS (встраивается в монтажку) ----------------
    public static string Ass(TelemetryLog log, long offsetMs = 0)
    {
        var sb = new StringBuilder();
        // PlayResX and PlayResY set the coordinate space in which the font size and margins of the
        // style apply.
        sb.Append("[Script Info]\nScriptType: v4.00+\nPlayResX: 1920\nPlayResY: 1080\n");
        sb.Append("WrapStyle: 2\nScaledBorderAndShadow: yes\n\n");
        sb.Append("[V4+ Styles]\n");
        sb.Append("Format: Name, Fontname, Fontsize, PrimaryColour, OutlineColour, BackColour, ")
          .Append("Bold, Italic, BorderStyle, Outline, Shadow, Alignment, ")
          .Append("MarginL, MarginR, MarginV, Encoding\n");
        // The values match the Format line field by field.
        sb.Append("Style: euc,Arial,44,&H00FFFFFF,&H00000000,&H80000000,")
          .Append("-1,0,1,3,0,1,40,40,40,204\n\n");
        sb.Append("[Events]\nFormat: Layer, Start, End, Style, Name, ")
          .Append("MarginL, MarginR, MarginV, Effect, Text\n");
        foreach (var (from, to, s) in PerSecond(log, offsetMs))
        {
            // ШИМ от 80 % — оранжевым, от 90 % — красным.
            string pwm = s.PwmPercent >= 90 ? "{\\c&H0000FF&}" + s.PwmPercent.ToString("F0", Inv) + "%{\\c&HFFFFFF&}"
                       : s.PwmPercent >= 80 ? "{\\c&H00A5FF&}" + s.PwmPercent.ToString("F0", Inv) + "%{\\c&HFFFFFF&}"
                       : s.PwmPercent.ToString("F0", Inv) + "%";
            // The text mixes numbers with localized pieces from L.T, so the exact wording depends
            // on the current language.
            sb.Append("Dialogue: 0,")
              .Append(AssTime(from)).Append(',').Append(AssTime(to)).Append(",euc,,0,0,0,,")
              .Append(Math.Abs(s.SpeedKmh).ToString("F0", Inv)).Append(L.T("ovexp.ass_kmh"))
              .Append(L.T("ovexp.ass_pwm")).Append(pwm).Append("   ")
              .Append(s.VoltageV.ToString("F0", Inv)).Append(L.T("ovexp.ass_volt"))
              .Append(s.TempC.ToString("F0", Inv)).Append("°")
              .Append('\n');
        }
        return sb.ToString();
    }

    // ---------------- JSON ----------------
    public static string Json(TelemetryLog log, long offsetMs = 0)
    {
        var sb = new StringBuilder();
        // JsonStr escapes backslashes and quotes and replaces newlines with spaces.
        sb.Append("{\n  \"source\": \"").Append(JsonStr(log.Source)).Append("\",\n");
        sb.Append("  \"device\": \"").Append(JsonStr(log.DeviceName)).Append("\",\n");
        // Сырые кадры — 10 Hz, готовые снимки — по одному в секунду.
        sb.Append("  \"rate_hz\": ").Append(log.FromRawFrames ? "10" : "1").Append(",\n");
        sb.Append("  \"offset_ms\": ").Append(offsetMs.ToString(Inv)).Append(",\n");
        sb.Append("  \"samples\": [\n");
        bool first = true;
        foreach (var (ms, s) in Shifted(log, offsetMs))
        {
            // A separator is written before every element except the first, so the array has no
            // trailing comma.
            if (!first) sb.Append(",\n"); first = false;
            sb.Append("    {\"t\":").Append((ms / 1000.0).ToString("F2", Inv))
              .Append(",\"kmh\":").Append(Math.Abs(s.SpeedKmh).ToString("F2", Inv))
              .Append(",\"pwm\":").Append(s.PwmPercent.ToString("F1", Inv))
              .Append(",\"v\":").Append(s.VoltageV.ToString("F2", Inv))
              .Append(",\"a\":").Append(s.BatteryA.ToString("F2", Inv))
              .Append(",\"ph\":").Append(s.PhaseA.ToString("F1", Inv))
              .Append(",\"t_c\":").Append(s.TempC.ToString("F1", Inv))
              .Append(",\"m\":").Append(s.TotalMeters.ToString(Inv));
            // Coordinates appear only when Lat is set; Lon is assumed to be set with it.
            if (s.Lat != null)
                sb.Append(",\"lat\":").Append(s.Lat.Value.ToString("F6", Inv))
                  .Append(",\"lon\":").Append(s.Lon!.Value.ToString("F6", Inv));
            sb.Append('}');
        }
        sb.Append("\n  ]\n}\n");
        return sb.ToString();
    }

    // ---------------- общее: разбивка по секундам ----------------
    // Одна строка на секунду — первый снимок каждой секунды, чтобы текст не мельтешил.
    static List<(long From, long To, TelemetrySample S)> PerSecond(TelemetryLog log, long offsetMs)
    {
        // Keeps the first shifted sample of each whole second, then turns each kept sample into a
        // cue that lasts until the next one begins.
        var marks = new List<(long, TelemetrySample)>();
        long lastSec = long.MinValue;
        foreach (var (ms, s) in Shifted(log, offsetMs))
        {
            // Integer division puts 999 ms in second 0 and 1000 ms in second 1.
            var sec = ms / 1000;
            if (sec != lastSec) { lastSec = sec; marks.Add((ms, s)); }
        }
        var list = new List<(long, long, TelemetrySample)>(marks.Count);
        for (int i = 0; i < marks.Count; i++)
        {
            var from = marks[i].Item1;
            // Kept samples at 200, 1050 and 3100 give cues (200, 1050), (1050, 3100) and (3100,
            // 4100). A second without samples extends the previous cue, and the last cue always
            // lasts 1000 ms.
            var to = i + 1 < marks.Count ? marks[i + 1].Item1 : marks[i].Item1 + 1000;
            list.Add((from, to, marks[i].Item2));
        }
        return list;
    }

    /// <summary>
    /// Fills the localized "ovexp.srt_line" template with rounded speed, PWM, voltage and
    /// temperature.
    /// </summary>
    static string Line(TelemetrySample s) =>
        L.F("ovexp.srt_line", Math.Abs(s.SpeedKmh).ToString("F0", Inv),
            s.PwmPercent.ToString("F0", Inv), s.VoltageV.ToString("F0", Inv),
            s.TempC.ToString("F0", Inv));

    // Часы — TotalHours, а не Hours: иначе после суток счёт сбился бы.
    public static string SrtTime(long ms)
    {
        // Negative times are clamped to zero.
        if (ms < 0) ms = 0;
        var t = TimeSpan.FromMilliseconds(ms);
        // 90061001 ms is 25 h 1 min 1 s 1 ms and gives "25:01:01,001".
        return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00},{t.Milliseconds:000}";
    }

    public static string AssTime(long ms)
    {
        if (ms < 0) ms = 0;
        var t = TimeSpan.FromMilliseconds(ms);
        // ASS uses centiseconds, truncated rather than rounded: 1999 ms gives "0:00:01.99". Hours
        // are not zero-padded.
        return $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds / 10:00}";
    }

    /// <summary>
    /// Quotes are not escaped, so this suits element text only.
    /// </summary>
    static string Xml(string s) => (s ?? "")
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    /// <summary>
    /// Null becomes an empty string before escaping.
    /// </summary>
    static string JsonStr(string s) => (s ?? "").Replace("\\", "\\\\")
        .Replace("\"", "\\\"").Replace("\n", " ");

    /// <summary>
    /// Any format not listed falls to JSON here, in Build and in Describe alike, so extension,
    /// content and description stay consistent.
    /// </summary>
    public static string Extension(OverlayFormat f) => f switch
    {
        OverlayFormat.Csv => ".csv",
        OverlayFormat.Gpx => ".gpx",
        OverlayFormat.Srt => ".srt",
        OverlayFormat.Ass => ".ass",
        _ => ".json"
    };

    /// <summary>
    /// Passes the same offset to every exporter; each one drops samples whose shifted time is
    /// negative.
    /// </summary>
    public static string Build(TelemetryLog log, OverlayFormat f, long offsetMs) => f switch
    {
        OverlayFormat.Csv => Csv(log, offsetMs),
        OverlayFormat.Gpx => Gpx(log, offsetMs),
        OverlayFormat.Srt => Srt(log, offsetMs),
        OverlayFormat.Ass => Ass(log, offsetMs),
        _ => Json(log, offsetMs)
    };

    /// <summary>
    /// The descriptions come from localization keys, so their text follows the current language.
    /// </summary>
    public static string Describe(OverlayFormat f) => f switch
    {
        OverlayFormat.Csv => L.T("ovexp.desc_csv"),
        OverlayFormat.Gpx => L.T("ovexp.desc_gpx"),
        OverlayFormat.Srt => L.T("ovexp.desc_srt"),
        OverlayFormat.Ass => L.T("ovexp.desc_ass"),
        _ => L.T("ovexp.desc_json")
    };
}
