using System.Globalization;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Вылазка — выезд со своей земли до возврата. Земля, взятая петлями этой же вылазки, возвратом
/// не считается; петля по дороге и возврат на другой кусок своей земли вылазку не кончают.
/// </summary>
public sealed class VylazkaRule
{
    /// <summary>Петля начинается у метки выезда, если её первая точка ближе этого.</summary>
    public const double NearLeaveM = 50;
    /// <summary>Точка относится к куску земли, если она в нём или ближе этого к его краю.</summary>
    public const double PieceM = 50;

    readonly List<CaptureTerritory> _gained = new();
    readonly List<(double lat, double lon)[]> _loops = new();

    /// <summary>Вылазку держим до следующего возврата (метку выезда не забываем).</summary>
    public bool KeepLeave { get; private set; }

    /// <summary>Сколько петель зачтено в этой вылазке.</summary>
    public int LoopCount { get; private set; }

    public void Clear()
    {
        _gained.Clear(); _loops.Clear();
        KeepLeave = false; LoopCount = 0;
    }

    public void HoldLeave() => KeepLeave = true;

    /// <summary>На своей земле — это возврат, если точка не на земле петель этой же вылазки.</summary>
    public bool IsReturn(bool inside, double lat, double lon)
    {
        if (!inside) return false;
        foreach (var g in _gained) if (g.Contains(lat, lon)) return false;
        foreach (var l in _loops) if (CaptureHoleProof.Inside(l, lat, lon)) return false;
        return true;
    }

    /// <summary>Прирост зачтённой петли; false — полигона в ответе нет.</summary>
    public bool AddGained(string? geoJson)
    {
        LoopCount++;
        var t = CaptureTerritory.FromGeoJson(geoJson);
        if (t.IsEmpty) return false;
        _gained.Add(t);
        return true;
    }

    /// <summary>Контур петли — когда полигона прироста нет.</summary>
    public void AddLoop(List<CapturePointDto> loop)
    {
        if (loop.Count >= 3) _loops.Add(loop.Select(p => (p.Lat, p.Lon)).ToArray());
    }

    /// <summary>Отказ возврата на землю: на другом куске своей земли вылазка продолжается, иначе кончается.</summary>
    public void NoteTerritoryReject(string? code, string? leavePiece) => KeepLeave = leavePiece == "other";

    /// <summary>Выезд и возврат на одном куске земли ("same"), на разных ("other") или вне земли ("none").</summary>
    public static string LeavePieceOf(CaptureTerritory terr, double leaveLat, double leaveLon, double backLat, double backLon)
    {
        if (terr is null || terr.IsEmpty) return "none";
        var a = terr.PieceNear(leaveLat, leaveLon, PieceM);
        var b = terr.PieceNear(backLat, backLon, PieceM);
        if (a < 0 || b < 0) return "none";
        return a == b ? "same" : "other";
    }

    /// <summary>Петля начинается у метки выезда.</summary>
    public static bool LoopNearLeave(double lat, double lon, CapturePointDto? leave)
        => leave is not null && CaptureTrackRules.HaversineM(lat, lon, leave.Lat, leave.Lon) <= NearLeaveM;

    /// <summary>Хвост строки лога: оценка кольца рядом с зачтённой площадью.</summary>
    public static string RingVsCredit(bool ringFound, double ringEstM2, double gainedM2)
        => ringFound && ringEstM2 > 0
            ? string.Create(CultureInfo.InvariantCulture, $"; кольцо оценено ~{ringEstM2:F0} м², зачтено {gainedM2:F0} м²")
            : "";

    /// <summary>
    /// Продолжается ли вылазка после зачёта: возврат — только на другой кусок земли;
    /// петля по дороге — если вылазка была и петля не от метки выезда.
    /// </summary>
    public static bool KeepsVylazka(bool keepLeave, bool territory, string? leavePiece, bool loopNearLeave)
        => territory ? leavePiece == "other" : keepLeave && !loopNearLeave;

    /// <summary>Контур петли держим, только если это петля по дороге и полигона прироста нет.</summary>
    public static bool KeepLoopPolygon(bool territory, bool gainedAppended) => !territory && !gainedAppended;
}
