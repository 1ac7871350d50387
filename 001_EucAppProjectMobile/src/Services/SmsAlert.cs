namespace EucAppProject.Mobile.Services;

using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>SMS-оповещение о падении.</summary>
public static class SmsAlert
{
    /// <summary>Метка, которой шаблон заменяется на имя профиля.</summary>
    public const string NamePlaceholder = "{имя}";

    /// <summary>Шаблон по умолчанию.</summary>
    public const string DefaultSmsText = "Возможно, я упал. {имя}";

    /// <summary>Имя, если профиль безымянный.</summary>
    public const string UnknownRider = "райдер EUC";

    /// <summary>Строка вместо координат, когда места нет.</summary>
    public const string NoPlaceLine = "Место определить не удалось: GPS не отвечал последнюю минуту.";

    /// <summary>7-битный алфавит GSM 03.38.</summary>
    private const string Gsm7Basic = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";

    /// <summary>Знаки расширения: каждый — два знака лимита.</summary>
    private const string Gsm7Extended = "^{}\\[~]|€";

    /// <summary>Телефон для показа в экранном читателе: 11 цифр вслух — несколько секунд речи.</summary>
    public static string MaskPhone(string phone)
    {
        // Digits are pulled out first so spaces, dashes and brackets do not count toward the
        // length; under 4 digits, no tail is shown.
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        return digits.Length < 4 ? "номер …" : "номер …" + digits[^2..];
    }

    public static (string Phone, string Error) NormalizePhone(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            // An empty or whitespace-only entry fails before any digit scan, so callers get the
            // empty-phone message rather than "no digits".
            return (null, L.T("platform.sms.empty_phone"));
        }

        var text = raw.Trim();
        // The plus sign is checked after trimming, so a leading space before "+" still counts as
        // an international number.
        var plus = text.StartsWith("+");
        var digits = new StringBuilder();
        foreach (var c in text)
        {
            if (char.IsDigit(c))
            {
                digits.Append(c);
            }
            else if (c is not '+' and not ' ' and not '-' and not '(' and not ')' and not '.')
            {
                return (null, L.T("smsal.phone.extra"));
            }
        }

        var d = digits.ToString();
        if (d.Length == 0)
        {
            return (null, L.T("smsal.phone.nodigits"));
        }

        if (plus)
        {
            // With a leading plus the number passes as it stands if it has 8 to 15 digits, and no
            // country rule is applied.
            if (d.Length < 8)
            {
                return (null, L.T("smsal.phone.short"));
            }

            if (d.Length > 15)
            {
                return (null, L.T("smsal.phone.long"));
            }

            return ("+" + d, null);
        }

        // Федеральный формат: 8 916… и 916….
        if (d.Length == 11 && d[0] is '8' or '7')
        {
            // Example: "8 (916) 123-45-67" gives digits 89161234567, which becomes +79161234567.
            return ("+7" + d[1..], null);
        }

        // A bare 10-digit number starting with 9, such as 9161234567, is taken as a mobile number
        // and gets +7 in front.
        if (d.Length == 10 && d[0] == '9')
        {
            return ("+7" + d, null);
        }

        // Ten or more digits that match no rule above get the format error, not the too-short
        // error.
        if (d.Length < 10)
        {
            return (null, L.T("smsal.phone.short"));
        }

        return (null, L.T("smsal.phone.format"));
    }

    /// <summary>Строки «номер|имя» → контакты без дублей по номеру; кривую строку — мимо, список не валить.</summary>
    public static List<SmsContact> ParseContacts(string raw)
    {
        var items = new List<SmsContact>();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return items;
        }

        // Removing \r first lets text with Windows line endings split the same way as text with
        // \n.
        foreach (var line in raw.Replace("\r", "").Split('\n'))
        {
            var row = line.Trim();
            if (row.Length == 0)
            {
                continue;
            }

            var bar = row.IndexOf('|');
            // A line without "|" is all number, and its name is empty.
            var numPart = bar < 0 ? row : row[..bar];
            var namePart = bar < 0 ? "" : row[(bar + 1)..].Trim();
            var (phone, error) = NormalizePhone(numPart);
            // Invalid rows are skipped without an error, and a later row with the same normalized
            // number is dropped, so the first name wins.
            if (error == null && phone != null && !items.Any(x => x.Phone == phone))
            {
                items.Add(new SmsContact(phone, namePart));
            }
        }

        return items;
    }

    /// <summary>В хранимый вид. «|» и перевод строки из имени уходят — иначе список разъезжается на строки при следующем показе.</summary>
    public static string SerializeContacts(IEnumerable<SmsContact> items)
    {
        var sb = new StringBuilder();
        foreach (var c in items)
        {
            if (string.IsNullOrWhiteSpace(c.Phone))
            {
                continue;
            }

            // A \r in the name is not replaced here; ParseContacts strips it when it reads the
            // text back.
            sb.Append(c.Phone).Append('|').Append((c.Name ?? "").Replace("\n", " ").Replace("|", " ")).Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>Текст SMS. Нет координат — ссылки нет.</summary>
    public static string BuildText(string template, string riderName, double? lat, double? lon)
    {
        // Invariant culture always writes a dot as the decimal separator, so the comma between lat
        // and lon cannot be confused with it.
        var inv = CultureInfo.InvariantCulture;
        var name = string.IsNullOrWhiteSpace(riderName) ? UnknownRider : riderName.Trim();
        var text = (string.IsNullOrWhiteSpace(template) ? DefaultSmsText : template).Trim();
        // Every occurrence of the placeholder is replaced, and a template without it keeps no
        // name.
        text = text.Replace(NamePlaceholder, name);

        if (lat == null || lon == null)
        {
            return text.Trim();
        }

        // F5 gives five decimals, for example 55.75 becomes "55.75000".
        var la = lat.Value.ToString("F5", inv);
        var lo = lon.Value.ToString("F5", inv);
        var sb = new StringBuilder(text);
        // The line break is only added when there is text, so an empty template does not start the
        // message with a blank line.
        if (sb.Length > 0)
        {
            sb.Append('\n');
        }

        sb.Append(la).Append(',').Append(lo).Append('\n');
        sb.Append("https://osm.org/?mlat=").Append(la).Append("&mlon=").Append(lo);
        return sb.ToString();
    }

    /// <summary>Дописывает к тексту строку о месте; без координат — строку, что места нет.</summary>
    public static string WithPlace(string text, double? lat, double? lon)
    {
        var body = (text ?? "").Trim();
        // Тот же вид, что у ссылки внутри BuildText.
        string place;
        if (lat == null || lon == null)
        {
            place = NoPlaceLine;
        }
        else
        {
            var inv = CultureInfo.InvariantCulture;
            var la = lat.Value.ToString("F5", inv);
            var lo = lon.Value.ToString("F5", inv);
            place = $"{la},{lo}\nhttps://osm.org/?mlat={la}&mlon={lo}";
        }

        // With an empty body only the place lines are returned, with no leading line break.
        return body.Length == 0 ? place : body + "\n" + place;
    }

    /// <summary>Все ли знаки умещаются в 7-битный GSM без замены на «?».</summary>
    public static bool IsGsm7(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }

        foreach (var c in text)
        {
            // Each extension character is found in Gsm7Extended, so it passes here; Measure counts
            // it twice.
            if (Gsm7Basic.IndexOf(c) < 0 && Gsm7Extended.IndexOf(c) < 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Сколько места занял текст и на сколько SMS он разобьётся.</summary>
    public static SmsSize Measure(string text)
    {
        text ??= "";
        if (IsGsm7(text))
        {
            var weight = 0;
            foreach (var c in text)
            {
                weight += Gsm7Extended.IndexOf(c) >= 0 ? 2 : 1;
            }

            // Multipart GSM messages hold 153 units each; (weight + 152) / 153 rounds up, so 161
            // units give 2 parts and 307 give 3.
            return weight <= 160 ? new(weight == 0 ? 0 : 1, weight, 160, false) : new((weight + 152) / 153, weight, 153, false);
        }

        var len = text.Length;
        // Any character outside GSM-7 switches the whole text to the Unicode limits of 70, or 67
        // per part when split; 71 characters give 2 parts.
        return len <= 70 ? new(len == 0 ? 0 : 1, len, 70, true) : new((len + 66) / 67, len, 67, true);
    }

    /// <summary>Размер текста: по сколько SMS уходит, из скольких знаков и по какому правилу считалось.</summary>
    public readonly record struct SmsSize(int Parts, int Used, int Limit, bool Unicode)
    {
        /// <summary>Одна строка для записки.</summary>
        public string Describe() => Parts > 1 ? L.F("smsal.size.many", Parts, Used, Limit) : L.F("smsal.size.one", Used, Limit);
    }
}
