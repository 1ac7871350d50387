using System.Globalization;

namespace EucAppProject.Shared;

/// <summary>Сверка точек петли со следом трека пользователя: точка подтверждена, если рядом по месту и времени есть точка следа.</summary>
public static class CaptureTrail
{
    /// <summary>
    /// A loop point is confirmed by a trail point within 25 m whose whole second differs by at most
    /// NearSec, e.g. loop second 100 matches trail seconds 98..102.
    /// </summary>
    public const double NearM = 25;
    public const int NearSec = 2;
    public const int TimeoutSec = 3;
    /// <summary>Считает точки петли, подтверждённые следом (в пределах @d м и ±@sec с), и точки следа в окне времени петли.</summary>
    public const string MeasureSql = @"
WITH lp AS (
    SELECT u.i, u.lat, u.lon, floor(u.t)::bigint AS s
      FROM unnest(@lat::float8[], @lon::float8[], @t::float8[]) WITH ORDINALITY AS u(lat, lon, t, i)),
win AS (SELECT to_timestamp(min(s) - @sec) AS t0, to_timestamp(max(s) + @sec + 1) AS t1 FROM lp),
tp AS (
    SELECT p.lat, p.lon, floor(extract(epoch FROM p.ts))::bigint AS s
      FROM capture_track_points p
      JOIN capture_tracks t ON t.id = p.track_id
      CROSS JOIN win
     WHERE t.user_id = @me AND p.ts >= win.t0 AND p.ts <= win.t1),
hit AS (
    SELECT DISTINCT l.i
      FROM lp l
      JOIN generate_series(-@sec::int, @sec::int) o ON true
      JOIN tp ON tp.s = l.s + o
     WHERE ST_DistanceSphere(ST_MakePoint(tp.lon, tp.lat), ST_MakePoint(l.lon, l.lat)) <= @d)
SELECT (SELECT count(*) FROM lp)::int AS pts, (SELECT count(*) FROM hit)::int AS seen, (SELECT count(*) FROM tp)::int AS have";

    public const string WriteSql = "UPDATE capture_log SET trail_pts = @n, trail_seen = @s, trail_have = @h WHERE id = @id";

    /// <summary>
    /// Unspecified kind is taken as UTC, Local is converted; this matches the seconds the SQL
    /// compares with floor(extract(epoch)).
    /// </summary>
    public static double Epoch(DateTime ts) =>
        ((ts.Kind == DateTimeKind.Local ? ts.ToUniversalTime() : DateTime.SpecifyKind(ts, DateTimeKind.Utc)) - DateTime.UnixEpoch).TotalSeconds;

    public sealed record Seen(int Points, int Confirmed, int TrailPoints)
    {
        /// <summary>
        /// Zero points give share 0 instead of dividing by zero; the clamp keeps it within 0..1.
        /// </summary>
        public double Share => Points <= 0 ? 0 : Math.Clamp((double)Confirmed / Points, 0, 1);
    }

   /// <summary>Единая строка итога сверки со следом.</summary>
    public static string Line(Seen s) => string.Create(CultureInfo.InvariantCulture, $"следом подтверждено {s.Confirmed} из {s.Points} точек петли ({Math.Round(s.Share * 100)} %), точек следа в это время — {s.TrailPoints}");
}
