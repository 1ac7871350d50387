namespace EucAppProject.Mobile.Services;

/// <summary>Докуда журнал уже отправлен: имя файла ("2026-07-31.ndjson") и смещение байт в нём
/// (upload.json переживает рестарт).</summary>
public sealed record UploadCursor(string File, long Offset);
