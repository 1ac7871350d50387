/*
 * Records carrying an admin broadcast's inputs and its per-channel push, journal and Telegram
 * outcomes.
 */
namespace EucAppProject.Mobile.Services;

public sealed record AdminBroadcastRequest(string Title, string Body, bool PostToJournal, bool PostToTelegram, string Version);

public sealed record AdminBroadcastResult(int PushSent, bool JournalSaved, bool TelegramSent, string TelegramNote);
