/*
 * Packs a telemetry log into compact gzipped JSON for publication and unpacks it again. Build
 * merges raw samples into one record per second, clears coordinates near the first and last fixes,
 * and strips listed keys from the summary. It then writes format 2: each field is a separate array
 * scaled to integers, time, odometer and track are delta-encoded, and marks follow. Decode
 * inflates the data, sums the delta columns back and divides the scaled values. Both sides must
 * agree on property names, scale factors and which columns carry deltas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Плотная упаковка райда для публикации: посекундная проредка, дельта-кодирование, gzip.
/// Формат 2: SoA-массивы (dt, скорость, pwm, напряжение, ток, фазный ток, температура,
/// одометр, сетка lat/lon) с дельтой, плюс очищенный sum и метки.
/// </summary>
public static class RidePublishPack
{
    // Ключи из списка вырезаются из sum при упаковке (точное совпадение имени).
    static readonly string[] StrippedSummaryKeys = {
        "lat", "lon",
        "file", "addr",
        "schema", "gps_bands", "batt_r", "batt_r_n",
        "temp_p50", "temp_hi", "skill", "dg",
    };

    /// <summary>Удаляет из sum ключи StrippedSummaryKeys. Пустой или битый JSON,
    /// не объект → «{}».</summary>
    public static string StripSummary(string summaryJson)
    {
        if (string.IsNullOrWhiteSpace(summaryJson)) return "{}";
        try
        {
            using var doc = JsonDocument.Parse(summaryJson);
            // An array, number or string root also yields "{}", so the result is always a JSON
            // object.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return "{}";
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (Array.IndexOf(StrippedSummaryKeys, p.Name) < 0) p.WriteTo(w);
                w.WriteEndObject();
            }
            // The writer's using block has ended by here, so it has flushed into ms; reading
            // earlier could return truncated JSON.
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        catch { return "{}"; }
    }

    public sealed class Result
    {
        public byte[] Gzip = Array.Empty<byte>();
        /// <summary>
        /// RawBytes is the uncompressed JSON length, Samples the number of one-second records,
        /// TrackPoints the records still holding a latitude after the cut, and CutPoints the
        /// records whose coordinates were cleared.
        /// </summary>
        public int RawBytes, Samples, TrackPoints, CutPoints;
        public string SummaryJson = "{}";
    }

    /// <summary>Проредка до одной записи в секунду. opt = null → дефолт.
    /// Поля записи схлопываются по режиму: скорость — max по модулю, напряжение — min
    /// положительное, ток — экстремум по модулю со знаком, температура/pwm — max.</summary>
    public static Result? Build(TelemetryLog log, string summaryJson, RidePublishOptions? opt)
    {
        // At least two raw samples are required, and at least two one-second buckets later; a log
        // that falls inside one second returns null.
        if (log == null || log.Samples.Count < 2) return null;
        opt ??= new RidePublishOptions();
        var src = log.Samples;
        var samples = new List<TelemetrySample>();
        // The sentinel ensures the first sample always opens a bucket.
        long curSec = long.MinValue;
        TelemetrySample? acc = null;
        foreach (var s in src) // бакет — одна секунда
        {
            // Only consecutive samples with the same whole second merge. If a second recurs later
            // in the list, it starts another bucket.
            long sec = s.Ms / 1000;
            if (sec != curSec)
            {
                if (acc != null) samples.Add(acc);
                curSec = sec;
                acc = new TelemetrySample
                {
                    Ms = sec * 1000, Lat = s.Lat, Lon = s.Lon, SpeedKmh = Math.Abs(s.SpeedKmh),
                    VoltageV = s.VoltageV, PwmPercent = s.PwmPercent, BatteryA = s.BatteryA, PhaseA = s.PhaseA, TempC = s.TempC,
                    TotalMeters = s.TotalMeters,
                };
            }
            else if (acc != null)
            {
                acc.SpeedKmh = Math.Max(acc.SpeedKmh, Math.Abs(s.SpeedKmh));
                acc.PwmPercent = Math.Max(acc.PwmPercent, s.PwmPercent);
                // Minimum positive voltage: the readings 84.1, 0 and 83.7 give 83.7, and a
                // non-positive first value is replaced by the first positive one.
                if (s.VoltageV > 0 && (acc.VoltageV <= 0 || s.VoltageV < acc.VoltageV)) acc.VoltageV = s.VoltageV;
                // Keeps the signed value with the largest magnitude: -12.3 beats 10.0, and ties
                // keep the earlier value.
                if (Math.Abs(s.BatteryA) > Math.Abs(acc.BatteryA)) acc.BatteryA = s.BatteryA;
                if (Math.Abs(s.PhaseA) > Math.Abs(acc.PhaseA)) acc.PhaseA = s.PhaseA;
                acc.TempC = Math.Max(acc.TempC, s.TempC);
                acc.TotalMeters = s.TotalMeters; // монотонный, брать свежий
                // Position comes from the latest sample in the second that has a latitude, so a
                // later sample without a fix does not erase it.
                if (s.Lat != null) { acc.Lat = s.Lat; acc.Lon = s.Lon; }
            }
        }
        if (acc != null) samples.Add(acc);
        if (samples.Count < 2) return null;
        // Обрезка старта/финиша: у точек в радиусе CutRadiusM от первой/последней
        // координаты стираются. Точка остаётся, координаты пишутся как «нет связи».
        int cutN = 0;
        // The anchors are the first and last records that still carry a latitude. Their own
        // distance is 0, so they are always cut whenever the radius is positive.
        var anchored = samples.Where(s => s.Lat != null).ToList();
        if (anchored.Count > 0 && opt.CutRadiusM > 0)
        {
            double la0 = anchored[0].Lat!.Value, lo0 = anchored[0].Lon!.Value;
            double la1 = anchored[^1].Lat!.Value, lo1 = anchored[^1].Lon!.Value;
            foreach (var s in samples)
            {
                if (s.Lat == null || s.Lon == null) continue;
                if (MetersBetween(s.Lat.Value, s.Lon.Value, la0, lo0) <= opt.CutRadiusM
                    || MetersBetween(s.Lat.Value, s.Lon.Value, la1, lo1) <= opt.CutRadiusM)
                { s.Lat = null; s.Lon = null; cutN++; }
            }
        }
        var stripped = StripSummary(summaryJson);
        using var raw = new MemoryStream();
        using (var w = new Utf8JsonWriter(raw))
        {
            w.WriteStartObject();
            // Decode copies this into Version without checking it.
            w.WriteNumber("v", 2);
            w.WritePropertyName("sum");
            // StripSummary always returns a JSON object, so this embeds a well-formed value.
            using (var d = JsonDocument.Parse(stripped)) d.RootElement.WriteTo(w);
            w.WriteNumber("n", samples.Count);
            // The first delta is absolute because WriteDeltaLongs starts from 0: Ms 5000, 6000,
            // 8000 is written as 5000, 1000, 2000.
            WriteDeltaLongs(w, "dt", samples.Select(s => s.Ms));
            // Values are scaled by 10 and rounded with Math.Round's default to-even rule: 23.46
            // km/h is stored as 235 and decodes to 23.5.
            WriteInts(w, "kmh", samples.Select(s => (long)Math.Round(Math.Abs(s.SpeedKmh) * 10)));
            WriteInts(w, "pwm", samples.Select(s => (long)Math.Round(s.PwmPercent)));
            WriteInts(w, "v10", samples.Select(s => (long)Math.Round(s.VoltageV * 10)));
            WriteInts(w, "a10", samples.Select(s => (long)Math.Round(s.BatteryA * 10)));
            WriteInts(w, "p10", samples.Select(s => (long)Math.Round(s.PhaseA * 10)));
            WriteInts(w, "t10", samples.Select(s => (long)Math.Round(s.TempC * 10)));
            long odo0 = samples.FirstOrDefault(s => s.TotalMeters > 0)?.TotalMeters ?? 0;
            // The odometer is stored relative to the first positive reading, and non-positive
            // readings stay 0. The readings 15000, 15010, 0, 15030 become 0, 10, 0, 30 and are
            // written as deltas 0, 10, -10, 30.
            WriteDeltaLongs(w, "odo", samples.Select(s => s.TotalMeters > 0 ? s.TotalMeters - odo0 : 0));
            var gi = new List<long>(); var gla = new List<long>(); var glo = new List<long>();
            for (int i = 0; i < samples.Count; i++)
            {
                var s = samples[i];
                if (s.Lat is double lat && s.Lon is double lon)
                {
                    // gi holds record indices that still have both coordinates; latitude and
                    // longitude are stored in units of 1e-5 degree.
                    gi.Add(i); gla.Add((long)Math.Round(lat * 100000));
                    glo.Add((long)Math.Round(lon * 100000));
                }
            }
            // The three arrays are delta-encoded separately, and Decode pairs them back by
            // position.
            WriteDeltaLongs(w, "gi", gi); WriteDeltaLongs(w, "lat", gla); WriteDeltaLongs(w, "lon", glo);
            w.WritePropertyName("marks");
            w.WriteStartArray();
            foreach (var (ms, kind) in log.Marks)
            {
                // пустые и служебные «знак тока перевёрнут» не публикуются
                if (string.IsNullOrWhiteSpace(kind) || kind == CurrentSignRule.FlipMark) continue;
                // Mark times are written as logged and are not rounded to the one-second grid.
                w.WriteStartArray(); w.WriteNumberValue(ms); w.WriteStringValue(kind); w.WriteEndArray();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        var rawBytes = raw.ToArray();
        using var gzOut = new MemoryStream();
        // leaveOpen keeps gzOut usable after this block disposes the gzip stream, and disposal
        // writes the gzip trailer before ToArray reads it.
        using (var gz = new GZipStream(gzOut, CompressionLevel.SmallestSize, leaveOpen: true))
            gz.Write(rawBytes, 0, rawBytes.Length);
        return new Result
        {
            Gzip = gzOut.ToArray(), RawBytes = rawBytes.Length, Samples = samples.Count,
            TrackPoints = samples.Count(s => s.Lat != null), CutPoints = cutN, SummaryJson = stripped,
        };
    }

    public static double MetersBetween(double la1, double lo1, double la2, double lo2)
    {
        // Equirectangular approximation with 111320 m per degree, where longitude is scaled by the
        // cosine of the mean latitude. A latitude difference of 0.001° gives 111.32 m.
        double kx = Math.Cos((la1 + la2) / 2 * Math.PI / 180) * 111320;
        double dx = (lo2 - lo1) * kx;
        double dy = (la2 - la1) * 111320;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    // Значения как есть, без дельты.
    static void WriteInts(Utf8JsonWriter w, string name, IEnumerable<long> vals)
    {
        w.WritePropertyName(name);
        w.WriteStartArray();
        foreach (var v in vals) w.WriteNumberValue(v);
        w.WriteEndArray();
    }

    static void WriteDeltaLongs(Utf8JsonWriter w, string name, IEnumerable<long> vals)
    {
        w.WritePropertyName(name);
        w.WriteStartArray();
        long prev = 0;
        // prev starts at 0, so the first element is written as its absolute value.
        foreach (var v in vals) { w.WriteNumberValue(v - prev); prev = v; }
        w.WriteEndArray();
    }

    /// <summary>Кумулятивная сумма дельт (формат v2): абсолютные значения SoA-колонки.</summary>
    static List<long> CumSum(JsonElement arr)
    {
        var o = new List<long>();
        long acc = 0;
        // Reverses WriteDeltaLongs: 5000, 1000, 2000 becomes 5000, 6000, 8000. GetInt64 throws on
        // non-integer elements.
        foreach (var el in arr.EnumerateArray()) { acc += el.GetInt64(); o.Add(acc); }
        return o;
    }

    /// <summary>Декодер формата 2 (SoA-дельты).</summary>
    public static RidePublishDecoded Decode(byte[] gzip)
    {
        // There is no catch here, so corrupt gzip or JSON throws to the caller.
        using var ms = new MemoryStream(gzip);
        using var inflate = new GZipStream(ms, CompressionMode.Decompress);
        using var raw = new MemoryStream();
        inflate.CopyTo(raw);
        using var doc = JsonDocument.Parse(raw.ToArray());
        var root = doc.RootElement;
        var pack = new RidePublishDecoded();
        pack.Version = root.GetProperty("v").GetInt32();
        pack.SummaryJson = root.GetProperty("sum").GetRawText();
        var ms0 = CumSum(root.GetProperty("dt"));
        pack.Ms.AddRange(ms0);
        foreach (var v in root.GetProperty("kmh").EnumerateArray()) pack.Kmh.Add(v.GetInt64() / 10.0);
        foreach (var v in root.GetProperty("pwm").EnumerateArray()) pack.Pwm.Add(v.GetInt64());
        foreach (var v in root.GetProperty("v10").EnumerateArray()) pack.VoltageV.Add(v.GetInt64() / 10.0);
        foreach (var v in root.GetProperty("a10").EnumerateArray()) pack.BatteryA.Add(v.GetInt64() / 10.0);
        // p10 is the only optional column and PhaseA stays empty without it; any other missing
        // property makes GetProperty throw.
        if (root.TryGetProperty("p10", out var p10))
            foreach (var v in p10.EnumerateArray()) pack.PhaseA.Add(v.GetInt64() / 10.0);
        foreach (var v in root.GetProperty("t10").EnumerateArray()) pack.TempC.Add(v.GetInt64() / 10.0);
        pack.OdoM.AddRange(CumSum(root.GetProperty("odo")));
        var gi = CumSum(root.GetProperty("gi"));
        var gla = CumSum(root.GetProperty("lat"));
        var glo = CumSum(root.GetProperty("lon"));
        // Track pairing stops at the shortest of the three lists. Each entry's first item is an
        // index into the decoded record columns.
        for (int i = 0; i < gi.Count && i < gla.Count && i < glo.Count; i++)
            pack.Track.Add(((int)gi[i], gla[i] / 100000.0, glo[i] / 100000.0));
        foreach (var mk in root.GetProperty("marks").EnumerateArray())
            pack.Marks.Add((mk[0].GetInt64(), mk[1].GetString() ?? ""));
        return pack;
    }
}
