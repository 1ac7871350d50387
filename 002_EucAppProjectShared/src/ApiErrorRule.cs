/*
 * Turns a raw API error body into display text. Bodies that do not start with '{' come back
 * trimmed and stripped of surrounding quotes. For a JSON object with a non-empty string "code",
 * the language table is checked for "err." plus the code, then the bare code, and the text is
 * formatted with any string "args". Otherwise the "error" string is returned if it is non-empty,
 * else the trimmed body.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace EucAppProject.Shared;

/// <summary>Правило кода ошибки. {"code":"…"} → локализованная строка.</summary>
public static class ApiErrorRule
{
	public static string Format(string rawBody, ILangText tx = null)
	{
		string text = rawBody?.Trim();
		if ((text == null || text.Length == 0) || text![0] != '{')
		{
			// A null or blank body gives "", and a body such as "\"Not found\"" gives Not found.
			return text?.Trim('"') ?? "";
		}
		try
		{
			using JsonDocument doc = JsonDocument.Parse(text);
			JsonElement root = doc.RootElement;
			if (root.ValueKind != JsonValueKind.Object)
			{
				return text;
			}
			if (!root.TryGetProperty("code", out var codeProp) || codeProp.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(codeProp.GetString()))
			{
				return text;
			}
			var code = codeProp.GetString();
			List<string> args = new List<string>();
			JsonElement argsProp;
			if (root.TryGetProperty("args", out argsProp) && argsProp.ValueKind == JsonValueKind.Array)
			{
				foreach (JsonElement item in argsProp.EnumerateArray())
				{
					if (item.ValueKind == JsonValueKind.String)
					{
						var arg = item.GetString();
						if (arg != null)
						{
							args.Add(arg);
						}
					}
				}
			}
			ILangText lang = tx ?? LangBook.Ru;
			// The prefixed key wins, so for code "auth" the key "err.auth" is tried before "auth".
			string[] keys = new string[2] { "err." + code, code };
			foreach (string key in keys)
			{
				if (lang.Has(key))
				{
					return (args.Count != 0) ? lang.F(key, args.Cast<object>().ToArray()) : lang.T(key);
				}
			}
			if (root.TryGetProperty("error", out var errorProp) && errorProp.ValueKind == JsonValueKind.String)
			{
				var error = errorProp.GetString();
				if (error != null && error.Length > 0)
				{
					return error;
				}
			}
			return text;
		}
		catch (JsonException)
		{
			// Malformed JSON falls back to the trimmed body instead of propagating the exception.
			return text;
		}
	}
}
