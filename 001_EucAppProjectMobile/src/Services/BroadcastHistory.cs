namespace EucAppProject.Mobile.Services;

/// <summary>Прошлые рассылки; TgPostedAt — когда ушла в Telegram (null — не уходила).</summary>
public sealed record BroadcastHistoryItem(DateTime CreatedAt, string Title, string Body, DateTime? TgPostedAt);

/// <summary>История широковещательных уведомлений и Telegram-группа, куда они уходят.</summary>
public sealed record BroadcastHistory(string? TelegramChatId, List<BroadcastHistoryItem> Items);
