/*
 * Of collapses whitespace runs to single spaces and trims. Longer text is cut to max characters, a
 * trailing high surrogate is dropped, and an ellipsis is appended. Word picks a Russian plural
 * form from the count's last two digits, where 11–14 always take the "many" form.
 */
using System.Text.RegularExpressions;

namespace EucAppProject.Shared;

public static class TextPreview
{
    public const int Max = 90;

    public static string Of(string? text, int max = Max)
    {
        var t = Regex.Replace(text ?? "", @"\s+", " ").Trim();
        if (t.Length <= max) return t;
        var cut = t[..max];
        if (char.IsHighSurrogate(cut[^1])) cut = cut[..^1];
        return cut.TrimEnd() + "…";
    }

    public static string Word(int n, string one, string few, string many)
    {
        var m = Math.Abs(n) % 100;
        var d = m % 10;
        if (m is >= 11 and <= 14) return many;
        if (d == 1) return one;
        if (d >= 2 && d <= 4) return few;
        return many;
    }
}
