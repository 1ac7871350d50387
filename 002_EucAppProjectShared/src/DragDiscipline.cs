using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EucAppProject.Shared;

/// <summary>Замерная дисциплина: разгон до скорости или дистанция. Стандартный набор —
/// 30/50/70/100 км/ч и 100/201/402 м; свои — скорости 10–120 км/ч и дистанции 20–1000 м
/// с кодами cs…/cd…, чтобы не пересекаться со стандартными.</summary>
public sealed record DragDiscipline(
    string Code,       // стабильный код, например "s100" / «cs43» / «cd333»
    DragKind Kind,
    double Target,     // км/ч для Speed, метры для Distance
    string Short,      // плашка бейджа: «0–100», «201 м»
    string Title)      // карточка: «Разгон 0–100 км/ч»
{
    public bool Standard => DragDisciplines.IsStandard(Code);
    public string Unit => Kind == DragKind.Speed ? "км/ч" : "м";
}

public static class DragDisciplines
{
    // Границы своей дисциплины: км/ч для скорости, метры для дистанции.
    public const int MinCustomKmh = 10, MaxCustomKmh = 120, MinCustomM = 20, MaxCustomM = 1000;

    public static readonly DragDiscipline S30 = new("s30", DragKind.Speed, 30, "0–30", "Разгон 0–30 км/ч");
    public static readonly DragDiscipline S50 = new("s50", DragKind.Speed, 50, "0–50", "Разгон 0–50 км/ч");
    public static readonly DragDiscipline S70 = new("s70", DragKind.Speed, 70, "0–70", "Разгон 0–70 км/ч");
    public static readonly DragDiscipline S100 = new("s100", DragKind.Speed, 100, "0–100", "Разгон 0–100 км/ч");
    public static readonly DragDiscipline D100 = new("d100", DragKind.Distance, 100, "100 м", "Дистанция 100 м");
    /// <summary>
    /// The distances are exact eighth and quarter miles, while codes and labels use the rounded
    /// metres.
    /// </summary>
    public static readonly DragDiscipline D201 = new("d201", DragKind.Distance, 201.168, "201 м", "Дистанция 201 м · ⅛ мили");
    public static readonly DragDiscipline D402 = new("d402", DragKind.Distance, 402.336, "402 м", "Дистанция 402 м · ¼ мили");

    public static readonly IReadOnlyList<DragDiscipline> Standard = new[] { S30, S50, S70, S100, D100, D201, D402 };

    /// <summary>
    /// Matching is by code only and case-sensitive.
    /// </summary>
    public static bool IsStandard(string code) => code != null && Standard.Any(d => d.Code == code);

    /// <summary>Своя дисциплина: target в км/ч (10–120) для Speed или в метрах (20–1000) для Distance;
    /// вне границ — null.</summary>
    public static DragDiscipline Custom(DragKind kind, int target)
    {
        if (kind == DragKind.Speed)
        {
            // Bounds are inclusive: 10 and 120 are accepted, 9 and 121 return null.
            if (target < MinCustomKmh || target > MaxCustomKmh) return null;
            var s = target.ToString(CultureInfo.InvariantCulture);
            // The "cs" prefix keeps custom codes apart from the standard "s…" codes even for equal
            // targets, e.g. cs100 vs s100.
            return new DragDiscipline("cs" + s, kind, target, "0–" + s, "Разгон 0–" + s + " км/ч");
        }
        // Every kind other than Speed is treated as Distance.
        if (target < MinCustomM || target > MaxCustomM) return null;
        var m = target.ToString(CultureInfo.InvariantCulture);
        var d = m + " м";
        return new DragDiscipline("cd" + m, kind, target, d, "Дистанция " + d);
    }

    /// <summary>По стабильному коду; неизвестный код — null.</summary>
    public static DragDiscipline Find(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        // Standard codes are tried first, so "s100" never goes down the custom parsing path.
        var std = Standard.FirstOrDefault(d => d.Code == code);
        if (std != null) return std;

        // Код своей дисциплины: префикс вида и цифры без ведущих нулей; вид — по префиксу.
        if (code.Length < 3 || code.Length > 6 || code[0] != 'c'
            || (code[1] != 's' && code[1] != 'd')) return null;
        var digits = code[2..];
        // Rejecting leading zeros makes each target map to exactly one code, so "cs050" cannot
        // alias "cs50".
        if (!digits.All(char.IsAsciiDigit) || digits.StartsWith('0')) return null;
        return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var t)
            ? Custom(code[1] == 's' ? DragKind.Speed : DragKind.Distance, t) : null;
    }

    // Тексты по ключам через ILangText; без него — русский (LangBook.Ru).
    public static string Short(DragDiscipline d, ILangText tx = null)
    {
        tx ??= LangBook.Ru;
        // Standard disciplines each get their own text keys; custom ones share a single formatted
        // key per kind, filled with the integer target.
        return d.Standard ? tx.T("drag.disc." + d.Code + ".short")
            : tx.F(d.Kind == DragKind.Speed ? "drag.disc.cs.short" : "drag.disc.cd.short", (int)d.Target);
    }

    public static string Title(DragDiscipline d, ILangText tx = null)
    {
        tx ??= LangBook.Ru;
        return d.Standard ? tx.T("drag.disc." + d.Code + ".title")
            : tx.F(d.Kind == DragKind.Speed ? "drag.disc.cs.title" : "drag.disc.cd.title", (int)d.Target);
    }

    public static string Unit(DragDiscipline d, ILangText tx = null) =>
        (tx ?? LangBook.Ru).T(d.Kind == DragKind.Speed ? "unit.kmh" : "unit.m");
}
