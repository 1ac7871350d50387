using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace EucAppProject.Mobile.Services
{
    /// <summary>true, если значение — положительное int или long; иначе false.</summary>
    public class PositiveIntConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is int i ? i > 0 : value is long l && l > 0;
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>Хранилище числовых настроек (Preferences или подмена в тестах).</summary>
    public interface INumPrefs
    {
        bool Has(string key);
        int GetInt(string key, int def);
        double GetDouble(string key, double def);
        void SetInt(string key, int value);
        void SetDouble(string key, double value);
    }

    /// <summary>Числовые настройки пишем и int-ключом, и двойным значением под ключом с суффиксом.</summary>
    public static class PrefNumber
    {
        public const string DoubleSuffix = "_d";

        public static string DoubleKey(string intKey) => intKey + DoubleSuffix;

        /// <summary>int-ключ держим ровно у округленной копии — старая сборка не исказит новое значение.</summary>
        public static int LegacyInt(double v) => double.IsFinite(v) ? (int)Math.Round(Math.Clamp(v, int.MinValue, int.MaxValue), MidpointRounding.AwayFromZero) : 0;

        public static double Read(INumPrefs p, string intKey, int def)
        {
            int? iv = null;
            try
            {
                if (p.Has(intKey))
                    iv = p.GetInt(intKey, def);
            }
            catch
            {
                // не ронять запуск
            }

            try
            {
                string dk = DoubleKey(intKey);
                if (p.Has(dk))
                {
                    double dv = p.GetDouble(dk, def);
                    // The double copy is used only when the int key is missing or still matches
                    // its rounding; otherwise the int was written later by something that set only
                    // the int key, so it wins.
                    if (double.IsFinite(dv) && (!iv.HasValue || iv.Value == LegacyInt(dv))) return dv;
                }
            }
            catch
            {
                // не ронять запуск
            }

            return iv ?? def;
        }

        public static void Write(INumPrefs p, string intKey, double value)
        {
            // Non-finite values are ignored so neither key gets a value the other cannot match.
            if (!double.IsFinite(value)) return;
            p.SetInt(intKey, LegacyInt(value));
            p.SetDouble(DoubleKey(intKey), value);
        }
    }
}
