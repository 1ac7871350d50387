/*
 * Carries one notification's outcome: its fate, the matched source and node, and which of them
 * were new.
 */
using System.Collections.Concurrent;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

public readonly record struct NotifyResult(
 NotifyFate Fate, NotifySource? Source, NotifyNode? Node,
 bool NewSource, bool NewNode, int NewMessages = -1, long PrevMark = 0);
