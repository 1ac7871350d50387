using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace EucAppProject.Shared;

/// <summary>Правило кода ошибки. {"code":"…"} → локализованная строка.</summary>
public static class ApiErrorRule
{
	/// <summary>
	/// Turns a raw error body into display text: a JSON object with a string "code" is looked up as
	/// "err.&lt;code&gt;" first, then as the bare code. Any other body comes back trimmed.
	/// </summary>
	public static string Format(string rawBody, ILangText tx = null)
	{
		string text = rawBody?.Trim();
		// Only bodies starting with '{' are parsed, so plain text and quoted strings skip JSON
		// parsing; null or blank input yields "".
		if ((text == null || text.Length == 0) || text![0] != '{')
		{
			return text?.Trim('"') ?? "";
		}
		try
		{
			using JsonDocument jsonDocument = JsonDocument.Parse(text);
			JsonElement rootElement = jsonDocument.RootElement;
			if (rootElement.ValueKind != JsonValueKind.Object)
			{
				return text;
			}
			if (!rootElement.TryGetProperty("code", out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(value.GetString()))
			{
				return text;
			}
			var text2 = value.GetString();
			List<string> list = new List<string>();
			JsonElement value2;
			// Only string items of "args" are kept; with none, the key is read through T instead
			// of F.
			if (rootElement.TryGetProperty("args", out value2) && value2.ValueKind == JsonValueKind.Array)
			{
				foreach (JsonElement item in value2.EnumerateArray())
				{
					if (item.ValueKind == JsonValueKind.String)
					{
						var text3 = item.GetString();
						if (text3 != null)
						{
							list.Add(text3);
						}
					}
				}
			}
			ILangText obj = tx ?? LangBook.Ru;
			string[] array = new string[2] { "err." + text2, text2 };
			foreach (string key in array)
			{
				if (obj.Has(key))
				{
					return (list.Count != 0) ? obj.F(key, list.Cast<object>().ToArray()) : obj.T(key);
				}
			}
			// With no known key, a non-empty "error" string is used before falling back to the
			// whole body.
			if (rootElement.TryGetProperty("error", out var value3) && value3.ValueKind == JsonValueKind.String)
			{
				var text3 = value3.GetString();
				if (text3 != null && text3.Length > 0)
				{
					return text3;
				}
			}
			return text;
		}
		catch (JsonException)
		{
			return text;
		}
	}
}
