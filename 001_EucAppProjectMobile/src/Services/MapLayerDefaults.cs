using EucAppProject.Mobile.Services;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Upgrade defaults are keyed by a stored generation number, so the reset runs once per bump of
/// Generation.
/// </summary>
public static class MapLayerDefaults
{
    /// <summary>Номер версии по умолчанию.</summary>
    public const int Generation = 2;

    /// <summary>Где хранится номер.</summary>
    public const string GenerationKey = "map_layer_defaults_gen";

    /// <summary>Префикс ключа видимости целевого слоя.</summary>
    public const string SeedPrefPrefix = "map_seed_";

    /// <summary>Ключ видимости слоя Capture.</summary>
    public const string CapturePrefKey = "capture_layer_on";

    /// <summary>Умолчание слоя Capture. Первый запуск после обновления сбрасывает
    /// ключ на это значение.</summary>
    public const bool CaptureDefault = true;

    /// <summary>Ключ видимости слоя Camera.</summary>
    public const string StonesPrefKey = "map_stones_on";

    /// <summary>Умолчание слоя Camera.</summary>
    public const bool StonesDefault = true;

    /// <summary>Видимость целевого слоя до миграции.</summary>
    public static bool SeedDefault(string kind) => kind == "lines";

    /// <summary>Ключи, сбрасываемые при обновлении.</summary>
    public static IEnumerable<string> KeysResetOnUpgrade()
    {
        // The line layer and every point kind are reset together, so their visibility falls back
        // to SeedDefault.
        yield return SeedPrefPrefix + "lines";
        foreach (var c in PointKinds) yield return SeedPrefPrefix + c;
        yield return CapturePrefKey;
    }

    /// <summary>Намерение выводится только из номера версии: одноразовый сброс должен
    /// пройти ровно один раз.</summary>
    public static bool NeedsReset(int storedGeneration) => storedGeneration < Generation;

    /// <summary>Применяет сброс не более одного раза, а номер версии запоминает только после
    /// сброса ключей. Сбой записи номера не глушится.</summary>
    public static bool EnsureApplied(Func<string, int, int> getInt,
        Action<string> remove, Action<string, int> setInt)
    {
        // An unreadable generation counts as 0, which forces the reset rather than skipping it.
        int gen;
        try { gen = getInt(GenerationKey, 0); } catch { gen = 0; }
        if (!NeedsReset(gen)) return false;                       // уже выполнен
        // A key that fails to delete is skipped, so one bad key cannot block the others or the
        // generation write.
        foreach (var key in KeysResetOnUpgrade())
            try { remove(key); } catch { }
        // This runs only after the removals, so a crash before it repeats the reset on the next
        // launch instead of losing it.
        setInt(GenerationKey, Generation);
        return true;
    }

    /// <summary>Виды целевых точек; type=other — «Своя».</summary>
    public static readonly string[] PointKinds =
        { "charger_ev", "bike_shop", "bike_repair", "skatepark", "water", "toilet", "danger", "other" };
}

/// <summary>Видимость слоёв карты: какие линии и виды точек рисовать. Хранится локально
/// на устройстве.</summary>
public static class MapLayerPrefs
{
    /// <summary>
    /// Double-checked lock: the unlocked check keeps later reads cheap, and the locked check stops
    /// two threads from resetting at once.
    /// </summary>
    static readonly object Gate = new();
    static bool _applied;

    /// <summary>Одноразовая сверка умолчаний до первого чтения.</summary>
    public static void EnsureDefaults()
    {
        if (_applied) return;
        lock (Gate)
        {
            if (_applied) return;
            try
            {
                MapLayerDefaults.EnsureApplied(
                    (k, d) => Preferences.Get(k, d),
                    k => Preferences.Remove(k),
                    (k, v) => Preferences.Set(k, v));
            }
            catch { /* целостность настроек не важнее карты */ }
            // Set even when the reset threw, so a broken store is not retried on every read during
            // this run.
            _applied = true;
        }
    }

    /// <summary>
    /// Reads go through EnsureDefaults so that no value is read before the upgrade reset. Setters
    /// skip it because a write needs no reset first.
    /// </summary>
    public static bool Seed(string kind)
    { EnsureDefaults(); return Preferences.Get(MapLayerDefaults.SeedPrefPrefix + kind, MapLayerDefaults.SeedDefault(kind)); }
    public static void SetSeed(string kind, bool on) => Preferences.Set(MapLayerDefaults.SeedPrefPrefix + kind, on);
    public static bool Capture() { EnsureDefaults(); return Preferences.Get(MapLayerDefaults.CapturePrefKey, MapLayerDefaults.CaptureDefault); }
    public static void SetCapture(bool on) => Preferences.Set(MapLayerDefaults.CapturePrefKey, on);
    /// <summary>
    /// Only the Stones getter and setter swallow store errors; a failed read returns StonesDefault.
    /// </summary>
    public static bool Stones()
    { EnsureDefaults(); try { return Preferences.Get(MapLayerDefaults.StonesPrefKey, MapLayerDefaults.StonesDefault); } catch { return MapLayerDefaults.StonesDefault; } }
    public static void SetStones(bool on) { try { Preferences.Set(MapLayerDefaults.StonesPrefKey, on); } catch { } }
}
