using System.Text.Json;

namespace EucAppProject.Mobile.Services;

/// <summary>Метка журнала прежнего аккаунта (orphan.json — файл, как upload.json, переживает рестарт).
/// Open — выход был, граница ещё не закрыта; не-Open — журнал до File+Offset уходит с меткой
/// прежнего аккаунта. Owner — аккаунт, который вышел; null — неизвестен.</summary>
public sealed record OrphanMark(string? File, long Offset, bool Open, string? Owner = null);

public static class AppLogOrphan
{
    /// <summary>Выход: открывает метку с владельцем; уже открытая метка остаётся как есть.</summary>
    public static OrphanMark Opened(OrphanMark? m, string? owner = null)
        => m?.Open == true ? m : (m ?? new OrphanMark(null, 0, false)) with { Open = true, Owner = owner };

    /// <summary>Вход: открытая метка закрывается. Тот же аккаунт, что выходил, — остаётся прежняя
    /// граница (метки без файла снимаются); иначе граница — конец журнала на момент входа
    /// (журнала нет — прежняя граница или снятие метки).</summary>
    public static OrphanMark? Closed(OrphanMark? m, UploadCursor? end, string? who = null)
    {
        if (m?.Open != true) return m;
        // When the same account logs back in, the earlier boundary is kept, because journal lines
        // written between logout and login are that account's own.
        if (who is not null && who == m.Owner) return m.File is null ? null : new OrphanMark(m.File, m.Offset, false);
        // For a different or unknown account, the boundary moves to the current journal end, so
        // everything written until now goes out as orphan.
        return end is null ? m.File is null ? null : new OrphanMark(m.File, m.Offset, false) : new OrphanMark(end.File, end.Offset, false);
    }

    /// <summary>Владелец входа — userId из полезной нагрузки токена; null — токен не разобран.</summary>
    public static string? OwnerOf(string? jwt)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(jwt)) return null;
            string[] parts = jwt.Split('.');
            if (parts.Length != 3) return null;
            // The token payload is base64url. It is converted to standard base64, and the padding
            // is restored. Example: a payload of length 10 gets 2 '=' characters.
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            // Claims are tried in this order. The first non-empty string claim wins.
            foreach (string claim in new[] { "nameid", "sub", "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier" })
            {
                if (doc.RootElement.TryGetProperty(claim, out var v) && v.ValueKind == JsonValueKind.String
                    && v.GetString() is { Length: > 0 } id)
                    return id;
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>Граница журнала прежнего аккаунта для отправки; null — метки нет, она открыта
    /// или курсор уже дошёл до границы.</summary>
    public static UploadCursor? Limit(OrphanMark? m, UploadCursor? cursor)
    {
        if (m is null || m.Open || m.File is null) return null;
        var limit = new UploadCursor(m.File, m.Offset);
        // The comparison is ordinal, and it matches the file ordering used in Next. Once the
        // cursor reaches or passes the boundary, the mark is spent.
        if (cursor is not null && string.CompareOrdinal(cursor.File, limit.File) >= 0
            && (cursor.File != limit.File || cursor.Offset >= limit.Offset))
            return null;
        return limit;
    }

    public static string Save(OrphanMark m) => JsonSerializer.Serialize(m);
    public static OrphanMark? Load(string? json)
    {
        try { return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<OrphanMark>(json); }
        catch { return null; }
    }
}
