using System.Text;
namespace EucAppProject.Shared;

/// <summary>
/// Очистка текста для лога, который пишется в БД. Если в сообщение попадает
/// байт из не‑UTF‑8 заметки, PostgreSQL отвергает INSERT целиком - код 22P05:
/// «невозможно перевести последовательность байтов в UTF‑8». Лог сбрасывается
/// пачкой, и из‑за одной плохой строки пропадают и хорошие.
/// </summary>
public static class LogText
{
    /// <summary>Убирает NUL, заменяет осиротевшие суррогаты и обрезает до max - PostgreSQL такой текст не принимает.</summary>
    public static string Clean(string? s, int max = int.MaxValue)
    {
        // Null and empty input both come back as an empty string, so callers never receive null.
        if (string.IsNullOrEmpty(s)) return "";
        // A negative limit is treated as zero, which makes any non-empty dirty input come back
        // empty.
        if (max < 0) max = 0;
        // Чаще ничего чистить не нужно - строку не переделываем, ведь это горячий путь.
        var dirty = s.Length > max;
        if (!dirty)
            foreach (var c in s)
                if (c == '\0' || char.IsSurrogate(c)) { dirty = true; break; }
        // Clean input is returned as the same instance with no allocation; only too-long text or
        // text holding NUL or surrogates is rebuilt.
        if (!dirty) return s;

        var b = new StringBuilder(Math.Min(s.Length, max));
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c == '\0') continue;
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                // A valid pair is kept whole or dropped whole, so truncation never splits it into
                // an orphan half.
                if (b.Length + 2 > max) break;
                b.Append(c).Append(s[i + 1]);
                i++;
                continue;
            }
            // The limit counts UTF-16 chars, not bytes: with max 3, "ab😀" keeps only "ab" because
            // the pair needs two slots.
            if (b.Length + 1 > max) break;
            // Осиротевшие суррогаты - тоже не UTF‑8.
            b.Append(char.IsSurrogate(c) ? '�' : c);
        }
        return b.ToString();
    }

    /// <summary>
    /// Подойдёт ли строка для вставки как json в jsonb. PostgreSQL отдельно
    /// проверяет, что \u0000 - не jsonb, и отдельно - что суррогатная пара в
    /// тексте не рассыпана.
    /// </summary>
    public static bool JsonbSafe(string? rawJson)
    {
        // Null has no forbidden content, so it counts as insertable.
        if (rawJson is null) return true;
        for (var i = 0; i < rawJson.Length; i++)
        {
            var c = rawJson[i];
            if (c == '\0') return false;
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 >= rawJson.Length || !char.IsLowSurrogate(rawJson[i + 1])) return false;
                i++;
            }
            else if (char.IsLowSurrogate(c))
                return false;
            else if (c == '\\')
            {
                // A lone trailing backslash is left for the JSON parser; this check only looks for
                // NUL and broken surrogates.
                if (i + 1 >= rawJson.Length) return true;
                // «\\u0000» - escaped backslash and a letter, not an escape -
                // otherwise u0000 in a file path would throw the record out.
                if (rawJson[i + 1] != 'u') { i++; continue; }
                var v = Hex4(rawJson, i + 2);
                if (v < 0) { i++; continue; }
                if (v == 0) return false;
                if (v is >= 0xD800 and <= 0xDBFF)
                {
                    var pair = i + 7 < rawJson.Length && rawJson[i + 6] == '\\' && rawJson[i + 7] == 'u'
                        && Hex4(rawJson, i + 8) is var lo && lo >= 0xDC00 && lo <= 0xDFFF;
                    if (!pair) return false;
                    // Skips the rest of both six-char escapes; the loop increment supplies the
                    // twelfth step.
                    i += 11;
                    continue;
                }
                if (v is >= 0xDC00 and <= 0xDFFF) return false;
                // Skips "u" plus four digits; with the loop increment this passes the whole
                // six-char escape.
                i += 5;
            }
        }
        return true;
    }

    private static int Hex4(string s, int at)
    {
        // Returns -1 for too few chars or any non-hex digit, so a caller can tell "no escape"
        // apart from a real value 0.
        if (at < 0 || at + 4 > s.Length) return -1;
        var v = 0;
        for (var k = 0; k < 4; k++)
        {
            var c = s[at + k];
            int d = c is >= '0' and <= '9' ? c - '0'
                : c is >= 'a' and <= 'f' ? c - 'a' + 10
                : c is >= 'A' and <= 'F' ? c - 'A' + 10
                : -1;
            if (d < 0) return -1;
            v = v * 16 + d;
        }
        return v;
    }
}
