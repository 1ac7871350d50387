/*
 * Keeps a small JSON receipt of a ride's last publication (creation time, token, URL) next to its
 * log file, at the log path with ".pub.json" appended. Save, Load and Delete each derive that path
 * from the log path. Every exception is swallowed, so Save and Delete fail silently and Load
 * returns null.
 */
using System;
using System.Text.Json.Serialization;
using System.IO;

namespace EucAppProject.Mobile.Services;

/// <summary>Квитанция последней публикации — sidecar-файл рядом с логом: время, токен
/// и ссылка опубликованного райда.</summary>
public sealed class RidePubInfo
{
    [System.Text.Json.Serialization.JsonPropertyName("created")] public DateTime CreatedUtc { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("token")] public string Token { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("url")] public string Url { get; set; } = "";
}

public static class RidePubIndex
{
    public const string Ext = ".pub.json";
    public static string SidecarPath(string logPath) => logPath + Ext;

    public static void Save(RidePubInfo info, string logPath)
    {
        try
        {
            File.WriteAllText(SidecarPath(logPath), System.Text.Json.JsonSerializer.Serialize(info));
        }
        catch { }
    }

    public static RidePubInfo? Load(string logPath)
    {
        try
        {
            var p = SidecarPath(logPath);
            // A missing sidecar and unreadable or malformed JSON both give null, so callers cannot
            // tell the two apart.
            return File.Exists(p) ? System.Text.Json.JsonSerializer.Deserialize<RidePubInfo>(File.ReadAllText(p)) : null;
        }
        catch { return null; }
    }

    /// <summary>Лог удалён — квитанцию тоже.</summary>
    public static void Delete(string logPath)
    {
        try { var p = SidecarPath(logPath); if (File.Exists(p)) File.Delete(p); } catch { }
    }
}
