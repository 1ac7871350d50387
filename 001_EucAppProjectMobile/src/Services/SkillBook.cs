/*
 * Keeps a small skill record in skill.json under the data directory. It is loaded lazily on the
 * first Get or Update, inside a lock. Renew clears the announced level and sent time when the
 * stored method version differs. Get hands out a field-by-field copy. Update changes the in-memory
 * record and writes it through a temp file, recording a failure in SaveProblem instead of
 * throwing. TakeLevelVoice uses Update so that a level is announced only when it rises.
 */
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Дневник навыка: объявленный уровень и сведения об отправке.
/// </summary>
public sealed class SkillBookData
{
    /// <summary>
    /// The short JSON keys are the file format; renaming them stops existing files from filling
    /// these properties.
    /// </summary>
    [JsonPropertyName("announced")]
    public int? AnnouncedLevel { get; set; }
    [JsonPropertyName("sent_points")]
    public int? SentPoints { get; set; }
    [JsonPropertyName("sent_rides")]
    public int SentRides { get; set; }
    [JsonPropertyName("sent_wheel")]
    public string SentWheel { get; set; } = "";
    [JsonPropertyName("sent_utc")]
    public DateTime? SentUtc { get; set; }
    [JsonPropertyName("journal_utc")]
    public DateTime? JournalUtc { get; set; }
    [JsonPropertyName("journal_points")]
    public int? JournalPoints { get; set; }
    [JsonPropertyName("owner")]
    public string Owner { get; set; } = "";
    [JsonPropertyName("out")]
    public string OutOwner { get; set; } = "";
    [JsonPropertyName("joined_utc")]
    public DateTime? JoinedUtc { get; set; }
    [JsonPropertyName("method")]
    public int Method { get; set; }
}

public sealed class SkillBook
{
    private readonly string _file;
    private bool _loaded;
    private readonly object _gate = new();
    public string? SaveProblem { get; private set; }
    public const int MinRidesForVoice = 5;
    private SkillBookData _data = new();

    public SkillBook(string dataDir)
    {
        _file = Path.Combine(dataDir, "skill.json");
    }

    private void EnsureLoaded()
    {
        if (_loaded) return;
        // The flag is set before reading, so a missing or broken file is not retried and the empty
        // record stays in use. Callers must hold _gate.
        _loaded = true;
        // Нечитаемый дневник считается пустым.
        try { if (File.Exists(_file)) _data = JsonSerializer.Deserialize<SkillBookData>(File.ReadAllText(_file), Opts) ?? new(); }
        catch { _data = new(); }
        // A JSON null for a string overrides the "" initializer, so the defaults are restored
        // here.
        _data.SentWheel ??= "";
        _data.Owner ??= "";
        _data.OutOwner ??= "";
        Renew(_data);
    }

    /// <summary>
    /// Запись старым методом: объявленный уровень и время отправки сбрасываются.
    /// </summary>
    public static void Renew(SkillBookData d)
    {
        // The current MethodVersion marks a record that is already renewed, so calling this again changes nothing.
        if (d.Method == SkillRules.MethodVersion) return;
        // Method is 0 when the key is missing from the file. Such records are reset too, unless
        // MethodVersion itself is 0.
        d.AnnouncedLevel = null;
        d.SentUtc = null;
        d.Method = SkillRules.MethodVersion;
    }
    /// <summary>
    /// Копия записи.
    /// </summary>
    public SkillBookData Get()
    {
        lock (_gate)
        {
            EnsureLoaded();
            // A copy lets callers read outside the lock without seeing later changes.
            return new SkillBookData { AnnouncedLevel = _data.AnnouncedLevel, SentPoints = _data.SentPoints, SentRides = _data.SentRides, SentWheel = _data.SentWheel, SentUtc = _data.SentUtc, JournalUtc = _data.JournalUtc, JournalPoints = _data.JournalPoints, Owner = _data.Owner, OutOwner = _data.OutOwner, JoinedUtc = _data.JoinedUtc, Method = _data.Method };
        }
    }

    public void Update(Action<SkillBookData> change)
    {
        lock (_gate)
        {
            EnsureLoaded();
            // The change is applied in memory before the write. If the write fails, the change
            // stays in memory and only SaveProblem records the failure.
            change(_data);
            try
            {
                // The data is written to a temp file, flushed to disk, and then moved over the
                // real file. An interrupted write leaves the previous file intact.
                string tmp = _file + ".tmp";
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_data, Opts));
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
                File.Move(tmp, _file, overwrite: true);
                SaveProblem = null;
            }
            catch (Exception ex) { SaveProblem = "файл навыка не записан: " + ex.GetType().Name; }
        }
    }

    /// <summary>
    /// Текст голосового объявления нового уровня, если он вырос; записывает
    /// объявленный уровень.
    /// </summary>
    public string? TakeLevelVoice(SkillState st, bool voiceOn)
    {
        // Nothing is announced or recorded without points or with fewer than 5 used rides.
        if (st.Points is not { } pts || st.Used.Count < MinRidesForVoice) return null;
        string? say = null;
        Update(d =>
        {
            int lv = SkillRules.Level(pts);
            // The first level is stored silently. Later only an increase speaks, and only with
            // voice on. The level is recorded even with voice off and is never lowered: with 3
            // announced, reaching level 4 says the text and stores 4.
            if (d.AnnouncedLevel is { } a && lv > a && voiceOn) say = SkillText.Voice(pts);
            if (d.AnnouncedLevel is null || lv > d.AnnouncedLevel.Value) d.AnnouncedLevel = lv;
        });
        return say;
    }

    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = false };
}
