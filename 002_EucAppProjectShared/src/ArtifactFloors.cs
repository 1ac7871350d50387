/*
 * Sorts coordinates into named towns and builds a per-town count summary. CityOf scans the fixed
 * Cities table for the city whose radius holds the point, picking the one where the point sits at
 * the smallest fraction of that radius. TownOf turns that index into a name. If no listed city
 * matches, TownOf falls back to the SummaryMoscow circle and then to the OtherTowns label.
 * TownsText runs every point through TownOf and joins the group sizes into one semicolon-separated
 * string. Distances come from DistanceM, pulled in by the static using of ArtifactRules.
 */
using static EucAppProject.Shared.ArtifactRules;

namespace EucAppProject.Shared;

public static class ArtifactFloors
{
    public const double SpreadM = 300.0;
    /// <summary>
    /// Label for points outside every listed city and outside the SummaryMoscow circle; TownsText
    /// always sorts this group after all named towns.
    /// </summary>
    public const string OtherTowns = "прочие";
    /// <summary>
    /// Order matters only for ties: CityOf keeps the earlier entry when two cities give exactly the
    /// same normalised distance. The fourth constructor argument is the radius in kilometres that
    /// CityOf and TownOf test against.
    /// </summary>
    public static readonly IReadOnlyList<ArtifactCity> Cities = new ArtifactCity[]
    {
        new ArtifactCity("Санкт-Петербург", 59.9343, 30.3351, 30.0, 5),
        new ArtifactCity("Подольск", 55.4312, 37.5446, 7.0, 2),
        new ArtifactCity("Чехов", 55.1430, 37.4549, 8.0, 2),
        new ArtifactCity("Серпухов", 54.9158, 37.4111, 8.0, 2),
        new ArtifactCity("Тула", 54.1931, 37.6173, 20.0, 1),
        new ArtifactCity("Калуга", 54.5293, 36.2754, 20.0, 1),
        new ArtifactCity("Рязань", 54.6292, 39.7364, 20.0, 1),
        new ArtifactCity("Владимир", 56.1290, 40.4066, 20.0, 1),
        new ArtifactCity("Тверь", 56.8587, 35.9176, 20.0, 1),
        new ArtifactCity("Ярославль", 57.6261, 39.8845, 20.0, 1),
        new ArtifactCity("Иваново", 57.0004, 40.9739, 20.0, 1),
        new ArtifactCity("Кострома", 57.7665, 40.9269, 20.0, 1),
        new ArtifactCity("Смоленск", 54.7826, 32.0453, 20.0, 1),
        new ArtifactCity("Брянск", 53.2434, 34.3634, 20.0, 1),
        new ArtifactCity("Орёл", 52.9703, 36.0635, 20.0, 1),
        new ArtifactCity("Курск", 51.7304, 36.1926, 20.0, 1),
        new ArtifactCity("Белгород", 50.5997, 36.5983, 20.0, 1),
        new ArtifactCity("Липецк", 52.6031, 39.5708, 20.0, 1),
        new ArtifactCity("Тамбов", 52.7212, 41.4523, 20.0, 1),
        new ArtifactCity("Воронеж", 51.6608, 39.2003, 25.0, 1),
        new ArtifactCity("Нижний Новгород", 56.2965, 43.9361, 25.0, 1),
        new ArtifactCity("Казань", 55.7963, 49.1088, 25.0, 1),
        new ArtifactCity("Набережные Челны", 55.7436, 52.3958, 20.0, 1),
        new ArtifactCity("Чебоксары", 56.1439, 47.2489, 20.0, 1),
        new ArtifactCity("Йошкар-Ола", 56.6344, 47.8999, 20.0, 1),
        new ArtifactCity("Самара", 53.1959, 50.1002, 25.0, 1),
        new ArtifactCity("Тольятти", 53.5078, 49.4204, 20.0, 1),
        new ArtifactCity("Ульяновск", 54.3142, 48.4031, 20.0, 1),
        new ArtifactCity("Пенза", 53.1959, 45.0183, 20.0, 1),
        new ArtifactCity("Саратов", 51.5331, 46.0342, 25.0, 1),
        new ArtifactCity("Волгоград", 48.7080, 44.5133, 25.0, 1),
        new ArtifactCity("Астрахань", 46.3479, 48.0336, 20.0, 1),
        new ArtifactCity("Ростов-на-Дону", 47.2357, 39.7015, 25.0, 1),
        new ArtifactCity("Краснодар", 45.0355, 38.9753, 25.0, 1),
        new ArtifactCity("Новороссийск", 44.7235, 37.7686, 15.0, 1),
        new ArtifactCity("Сочи", 43.5855, 39.7231, 25.0, 1),
        new ArtifactCity("Ставрополь", 45.0428, 41.9734, 20.0, 1),
        new ArtifactCity("Махачкала", 42.9849, 47.5047, 20.0, 1),
        new ArtifactCity("Симферополь", 44.9521, 34.1024, 20.0, 1),
        new ArtifactCity("Севастополь", 44.6166, 33.5254, 20.0, 1),
        new ArtifactCity("Уфа", 54.7388, 55.9721, 25.0, 1),
        new ArtifactCity("Оренбург", 51.7682, 55.0970, 20.0, 1),
        new ArtifactCity("Пермь", 58.0105, 56.2502, 25.0, 1),
        new ArtifactCity("Ижевск", 56.8526, 53.2045, 20.0, 1),
        new ArtifactCity("Киров", 58.6035, 49.6680, 20.0, 1),
        new ArtifactCity("Екатеринбург", 56.8389, 60.6057, 25.0, 1),
        new ArtifactCity("Челябинск", 55.1644, 61.4368, 25.0, 1),
        new ArtifactCity("Магнитогорск", 53.4072, 58.9791, 15.0, 1),
        new ArtifactCity("Тюмень", 57.1522, 65.5272, 20.0, 1),
        new ArtifactCity("Курган", 55.4410, 65.3411, 15.0, 1),
        new ArtifactCity("Омск", 54.9885, 73.3242, 25.0, 1),
        new ArtifactCity("Новосибирск", 55.0084, 82.9357, 25.0, 1),
        new ArtifactCity("Томск", 56.4847, 84.9482, 20.0, 1),
        new ArtifactCity("Барнаул", 53.3474, 83.7784, 20.0, 1),
        new ArtifactCity("Кемерово", 55.3547, 86.0873, 20.0, 1),
        new ArtifactCity("Новокузнецк", 53.7865, 87.1552, 20.0, 1),
        new ArtifactCity("Красноярск", 56.0153, 92.8932, 25.0, 1),
        new ArtifactCity("Иркутск", 52.2870, 104.3050, 25.0, 1),
        new ArtifactCity("Улан-Удэ", 51.8335, 107.5841, 20.0, 1),
        new ArtifactCity("Чита", 52.0340, 113.4994, 20.0, 1),
        new ArtifactCity("Хабаровск", 48.4802, 135.0719, 20.0, 1),
        new ArtifactCity("Владивосток", 43.1155, 131.8855, 20.0, 1),
        new ArtifactCity("Якутск", 62.0355, 129.6755, 20.0, 1),
        new ArtifactCity("Мурманск", 68.9585, 33.0827, 15.0, 1),
        new ArtifactCity("Архангельск", 64.5393, 40.5170, 15.0, 1),
        new ArtifactCity("Петрозаводск", 61.7849, 34.3469, 15.0, 1),
        new ArtifactCity("Вологда", 59.2181, 39.8886, 15.0, 1),
        new ArtifactCity("Великий Новгород", 58.5228, 31.2698, 15.0, 1),
        new ArtifactCity("Псков", 57.8136, 28.3496, 15.0, 1),
        new ArtifactCity("Калининград", 54.7104, 20.4522, 20.0, 1),
        new ArtifactCity("Сыктывкар", 61.6688, 50.8364, 15.0, 1),
        new ArtifactCity("Сургут", 61.2540, 73.3962, 15.0, 1),
        new ArtifactCity("Минск", 53.9045, 27.5615, 25.0, 1),
        new ArtifactCity("Гомель", 52.4345, 30.9754, 15.0, 1),
        new ArtifactCity("Брест", 52.0976, 23.7341, 15.0, 1),
        new ArtifactCity("Гродно", 53.6694, 23.8131, 15.0, 1),
        new ArtifactCity("Витебск", 55.1904, 30.2049, 15.0, 1),
        new ArtifactCity("Могилёв", 53.9007, 30.3313, 15.0, 1),
        new ArtifactCity("Астана", 51.1694, 71.4491, 25.0, 1),
        new ArtifactCity("Алматы", 43.2220, 76.8512, 25.0, 1),
        new ArtifactCity("Шымкент", 42.3417, 69.5901, 20.0, 1),
        new ArtifactCity("Караганда", 49.8047, 73.1094, 20.0, 1),
        new ArtifactCity("Ташкент", 41.2995, 69.2401, 25.0, 1),
        new ArtifactCity("Самарканд", 39.6542, 66.9597, 15.0, 1),
        new ArtifactCity("Рига", 56.9496, 24.1052, 20.0, 1),
        new ArtifactCity("Вильнюс", 54.6872, 25.2797, 20.0, 1),
        new ArtifactCity("Каунас", 54.8985, 23.9036, 15.0, 1),
        new ArtifactCity("Таллин", 59.4370, 24.7536, 20.0, 1),
        new ArtifactCity("Варшава", 52.2297, 21.0122, 25.0, 1),
        new ArtifactCity("Краков", 50.0647, 19.9450, 15.0, 1),
        new ArtifactCity("Гданьск", 54.3520, 18.6466, 15.0, 1),
        new ArtifactCity("Вроцлав", 51.1079, 17.0385, 15.0, 1),
        new ArtifactCity("Познань", 52.4064, 16.9252, 15.0, 1),
        new ArtifactCity("Лодзь", 51.7592, 19.4560, 15.0, 1),
        new ArtifactCity("Саранск", 54.1874, 45.1839, 15.0, 1),
        new ArtifactCity("Владикавказ", 43.0205, 44.6819, 15.0, 1),
        new ArtifactCity("Грозный", 43.3178, 45.6949, 15.0, 1),
        new ArtifactCity("Нальчик", 43.4853, 43.6071, 15.0, 1),
        new ArtifactCity("Майкоп", 44.6098, 40.1006, 15.0, 1),
        new ArtifactCity("Черкесск", 44.2269, 42.0468, 15.0, 1),
        new ArtifactCity("Элиста", 46.3078, 44.2558, 15.0, 1),
        new ArtifactCity("Абакан", 53.7212, 91.4425, 15.0, 1),
        new ArtifactCity("Кызыл", 51.7191, 94.4378, 15.0, 1),
        new ArtifactCity("Горно-Алтайск", 51.9581, 85.9603, 15.0, 1),
        new ArtifactCity("Благовещенск", 50.2907, 127.5272, 15.0, 1),
        new ArtifactCity("Биробиджан", 48.7946, 132.9216, 15.0, 1),
        new ArtifactCity("Южно-Сахалинск", 46.9591, 142.7380, 15.0, 1),
        new ArtifactCity("Петропавловск-Камчатский", 53.0452, 158.6511, 15.0, 1),
        new ArtifactCity("Магадан", 59.5638, 150.8035, 15.0, 1),
        new ArtifactCity("Анадырь", 64.7337, 177.5089, 15.0, 1),
        new ArtifactCity("Ханты-Мансийск", 61.0042, 69.0019, 15.0, 1),
        new ArtifactCity("Салехард", 66.5299, 66.6019, 15.0, 1),
        new ArtifactCity("Нарьян-Мар", 67.6380, 53.0069, 15.0, 1),
        new ArtifactCity("Череповец", 59.1269, 37.9090, 15.0, 1),
        new ArtifactCity("Таганрог", 47.2362, 38.8969, 15.0, 1),
        new ArtifactCity("Стерлитамак", 53.6305, 55.9306, 15.0, 1),
        new ArtifactCity("Нижний Тагил", 57.9101, 59.9813, 15.0, 1),
        new ArtifactCity("Обнинск", 55.0968, 36.6101, 10.0, 1),
        new ArtifactCity("Коломна", 55.0794, 38.7783, 10.0, 1),
    };

    /// <summary>
    /// Kept out of Cities, so CityOf never returns it. TownOf checks it only after every listed
    /// city has failed, so a point inside both this circle and a listed city's radius is named
    /// after the listed city.
    /// </summary>
    public static readonly ArtifactCity SummaryMoscow = new("Москва", 55.7558, 37.6173, 35.0, 0);

    /// Индекс города, в радиус которого попадает точка (ближайшего относительно радиуса), иначе -1.
    public static int CityOf(double lat, double lon)
    {
        // NaN coordinates match no city; returning early avoids computing distances from them.
        if (double.IsNaN(lat) || double.IsNaN(lon)) return -1;
        int bestI = -1;
        // Starts above any real ratio, so the first city in range always replaces it.
        double bestNorm = double.MaxValue;
        for (int i = 0; i < Cities.Count; i++)
        {
            var c = Cities[i];
            // Cheap latitude-only prefilter before the distance call. One degree of latitude is
            // about 111 km, so RadiusKm/100 degrees is slightly wider than the radius. For
            // example, 20 km gives 0.2° ≈ 22 km, so no city actually in range is skipped.
            // Longitude is not prefiltered.
            if (Math.Abs(lat - c.Lat) > c.RadiusKm / 100.0) continue;
            // DistanceM's result is divided by 1000 so it can be compared with the kilometre
            // radius.
            double km = DistanceM(lat, lon, c.Lat, c.Lon) / 1000.0;
            if (km > c.RadiusKm) continue;
            // Distance as a fraction of the city's radius, so large and small cities compete
            // fairly. Example: a point 10 km from a 20 km city scores 0.5, and 5 km from a 7 km
            // city scores about 0.71, so the larger city wins. Only a strictly smaller ratio
            // replaces the current best.
            double norm = km / c.RadiusKm;
            if (norm < bestNorm) { bestNorm = norm; bestI = i; }
        }
        return bestI;
    }

    /// Имя города из списка; вне их — Москва в пределах её радиуса, иначе «прочие».
    public static string TownOf(double lat, double lon)
    {
        // Listed cities take precedence; SummaryMoscow is only consulted when CityOf returns -1.
        int c = CityOf(lat, lon);
        if (c >= 0) return Cities[c].Name;
        // NaN coordinates go straight to OtherTowns without computing a distance to Moscow. The
        // Moscow test uses the same metres-to-kilometres conversion and inclusive radius
        // comparison as CityOf.
        return !double.IsNaN(lat) && !double.IsNaN(lon)
            && DistanceM(lat, lon, SummaryMoscow.Lat, SummaryMoscow.Lon) / 1000.0 <= SummaryMoscow.RadiusKm
            ? SummaryMoscow.Name : OtherTowns;
    }

    /// <summary>
    /// Groups points by TownOf and orders the groups: OtherTowns last, then larger groups first,
    /// then by name with ordinal comparison. Each group becomes "Name count" with an
    /// invariant-culture number, and the groups are joined with ";". Example: three points in Тула,
    /// three in Калуга and one elsewhere give "Калуга 3;Тула 3;прочие 1", since К precedes Т in
    /// ordinal order. An empty input yields an empty string.
    /// </summary>
    public static string TownsText(IEnumerable<(double Lat, double Lon)> stones)
        => string.Join(";", stones.GroupBy(p => TownOf(p.Lat, p.Lon))
            .OrderBy(g => g.Key == OtherTowns ? 1 : 0).ThenByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key + " " + g.Count().ToString(System.Globalization.CultureInfo.InvariantCulture)));
}
