using System.Text.Json.Serialization;

namespace EucAppProject.Mobile.Services;

/// <summary>Файл гаража garage.json: колёса райдера и его вес.</summary>
public sealed class GarageFile
{
    [JsonPropertyName("v")] public int Version { get; set; } = GarageBook.SchemaVersion;
    [JsonPropertyName("wheels")] public List<GarageWheel> Wheels { get; set; } = new();
    [JsonPropertyName("weight")] public double? RiderWeightKg { get; set; }
}

/// <summary>Паспорт одного колеса в гараже. Адрес BLE — ключ.</summary>
public sealed class GarageWheel
{
    [JsonPropertyName("addr")] public string Address { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("nick")] public string Nick { get; set; } = "";
    [JsonPropertyName("maker")] public string Maker { get; set; } = "";
    [JsonPropertyName("model")] public string Model { get; set; } = "";
    [JsonPropertyName("family")] public string Family { get; set; } = "";
    [JsonPropertyName("fw")] public string Firmware { get; set; } = "";
    [JsonPropertyName("added")] public string AddedUtc { get; set; } = "";
    [JsonPropertyName("sold"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? SoldUtc { get; set; }
    [JsonPropertyName("tire_said"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? TireSaidUtc { get; set; }
    [JsonPropertyName("records")] public List<GarageRecord> Records { get; set; } = new();

    [JsonIgnore] public bool IsSold => !string.IsNullOrWhiteSpace(SoldUtc);

    /// <summary>«Производитель Модель», иначе семейство по протоколу; пусто, если ничего не известно.</summary>
    [JsonIgnore]
    public string ModelLine
    {
        get
        {
            var m = string.Join(" ", new[] { Maker, Model }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
            return m.Length > 0 ? m : (Family ?? "").Trim();
        }
    }

    /// <summary>Подпись колеса в таблицах: модель, иначе имя.</summary>
    [JsonIgnore] public string TableLine => ModelLine.Length > 0 ? ModelLine : TitleOr("");

    /// <summary>Кличка, имя, иначе запасное.</summary>
    public string TitleOr(string fallback)
        => !string.IsNullOrWhiteSpace(Nick) ? Nick.Trim()
         : !string.IsNullOrWhiteSpace(Name) ? Name.Trim()
         : fallback;

    /// <summary>
    /// С какого момента считается норма узла: последняя ручная запись, что её сбрасывает, не позже
    /// notAfterUtc; null — такой записи нет.
    /// </summary>
    public DateTime? NormSince(Func<string, bool> resets, DateTime notAfterUtc)
    {
        DateTime? best = null;
        foreach (var r in Records)
        {
            if (r == null || r.Auto || !resets(r.Kind ?? "")) continue;
            if (GarageBook.ParseUtc(r.Utc) is not { } u || u > notAfterUtc) continue;
            if (best == null || u > best) best = u;
        }
        return best;
    }

    public GarageWheel Copy()
    {
        var c = (GarageWheel)MemberwiseClone();
        c.Records = Records.Select(r => r.Copy()).ToList();
        return c;
    }
}

/// <summary>Запись в паспорте колеса: вид (GarageKinds), время, одометр и текст.</summary>
public sealed class GarageRecord
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("utc")] public string Utc { get; set; } = "";
    [JsonPropertyName("odo"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public long? OdoM { get; set; }
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    /// <summary>Запись сделало приложение (добавлено, прошивка, продано), а не райдер.</summary>
    [JsonPropertyName("auto")] public bool Auto { get; set; }

    [JsonIgnore] public DateTime When => GarageBook.ParseUtc(Utc) ?? DateTime.MinValue;

    public bool SameAs(GarageRecord o)
        => o != null && Kind == o.Kind && Utc == o.Utc && OdoM == o.OdoM && Text == o.Text && Auto == o.Auto;

    public GarageRecord Copy() => (GarageRecord)MemberwiseClone();
}
