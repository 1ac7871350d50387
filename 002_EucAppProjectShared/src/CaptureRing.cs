namespace EucAppProject.Shared;

// Сводка замкнутой петли: площадь, число ячеек сетки, размер ячейки в метрах и точка.
public readonly record struct CaptureRing(
    double AreaM2, int Cells, double CellM, double Lat, double Lon);
