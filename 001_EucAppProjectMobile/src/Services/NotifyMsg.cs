/*
 * Immutable chat message: Unix-millisecond time, sender, text and owner.
 */
namespace EucAppProject.Mobile.Services;

public sealed record NotifyMsg(long TimeMs, string Sender, string Text, NotifyOwn Own);
