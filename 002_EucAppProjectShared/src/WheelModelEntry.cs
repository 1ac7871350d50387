namespace EucAppProject.Shared;

/// <summary>Профиль модели колеса: протокол (Proto), код (Code), сопоставление (Match), имя (Name), количество ячеек (Cells).</summary>
public sealed class WheelModelEntry
{
	/// <summary>Семейство протокола.</summary>
	public string Proto { get; set; }

	/// <summary>Код типа модели.</summary>
	public int? Code { get; set; }

	/// <summary>Ключ сопоставления модели.</summary>
	public string? Match { get; set; }

	/// <summary>Публичное имя.</summary>
	public string Name { get; set; }

	/// <summary>Количество ячеек в батарее.</summary>
	public int Cells { get; set; }

	/// <summary>Производитель по каталогу.</summary>
	public string? CatalogMaker { get; set; }

	/// <summary>Модель по каталогу.</summary>
	public string? CatalogModel { get; set; }
}
