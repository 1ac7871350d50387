/*
 * Formats an area given in square metres as localized text, using the language's number culture
 * or, failing that, the current culture.
 */
using System.Globalization;

namespace EucAppProject.Shared;

public static class AreaText
{
	public static string Area(double m2, ILangText? tx = null)
	{
		ILangText lang = tx ?? LangBook.Ru;
		CultureInfo culture = lang.NumberCulture ?? CultureInfo.CurrentCulture;
		// The negated test sends NaN to the km² branch as well. For example, 250000 m² gives 0.25
		// km² and 5000 m² gives 0.5 ha.
		if (!(m2 < 100000.0))
		{
			return lang.F("voice.area.km2", (m2 / 1000000.0).ToString("0.##", culture));
		}
		return lang.F("voice.area.ha", (m2 / 10000.0).ToString("0.#", culture));
	}

	public static string AreaShort(double m2, ILangText? tx = null)
	{
		ILangText lang = tx ?? LangBook.Ru;
		CultureInfo culture = lang.NumberCulture ?? CultureInfo.CurrentCulture;
		if (!(m2 < 100000.0))
		{
			return lang.F("voice.area.short.km2", (m2 / 1000000.0).ToString("0.##", culture));
		}
		return lang.F("voice.area.short.ha", (m2 / 10000.0).ToString("0.#", culture));
	}
}
