using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using ChatMsg = EucAppProject.Mobile.Pages.ChatMsg;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Лента беседы и чата. Своя, а не стандартная ObservableCollection: та при вставке
/// порции шлёт уведомление о каждом элементе по отдельности, а эта — одно на всю порцию.
/// </summary>
public sealed class ChatItems : ObservableCollection<ChatMsg>
{
    /// <summary>Вставить порцию одним уведомлением начиная с <paramref name="index"/>.</summary>
    public void InsertRange(int index, IList<ChatMsg> items)
    {
        if (items.Count == 0) return;
        // This throws if a CollectionChanged handler tries to change the list while an earlier
        // notification is still being handled.
        CheckReentrancy();
        for (int i = 0; i < items.Count; i++)
            Items.Insert(index + i, items[i]);
        // Count and indexer notifications are sent as the base class sends them, followed by a
        // single Add event that carries the whole batch at its starting index.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items.ToList(), index));
    }
}
