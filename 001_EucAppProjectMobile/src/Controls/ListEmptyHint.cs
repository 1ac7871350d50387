using System.Collections.Specialized;
using Microsoft.Maui.Controls;

namespace EucAppProject.Mobile.Controls;

// Подсказка пустого списка: видна, пока в ItemsSource списка нет ни одного
// элемента. Следит за сменой ItemsSource и за изменениями самой коллекции.
public static class ListEmptyHint
{
    public static void Attach(ItemsView list, VisualElement hint)
    {
        hint.InputTransparent = true;
        // This holds the collection currently subscribed to. It lets a replaced ItemsSource be
        // unsubscribed.
        INotifyCollectionChanged? watched = null;

        void Refresh()
        {
            var empty = true;
            // Enumeration stops at the first element, so even a large source costs one step. A
            // null source counts as empty.
            if (list.ItemsSource is { } src)
                foreach (var _ in src) { empty = false; break; }
            hint.IsVisible = empty;
        }

        // CollectionChanged может прийти с фонового потока — обновляем на главном.
        void RefreshMain()
        {
            if (MainThread.IsMainThread) Refresh();
            else MainThread.BeginInvokeOnMainThread(Refresh);
        }

        void OnChanged(object? s, NotifyCollectionChangedEventArgs e) => RefreshMain();

        void Subscribe()
        {
            // Dropping the old handler first keeps the hint from reacting to a collection that is
            // no longer shown.
            if (watched is not null) watched.CollectionChanged -= OnChanged;
            // A source that does not raise change notifications is checked only when it is
            // replaced.
            watched = list.ItemsSource as INotifyCollectionChanged;
            if (watched is not null) watched.CollectionChanged += OnChanged;
            RefreshMain();
        }

        list.PropertyChanged += (_, e) =>
        {
            // This compares against the property name string, so renaming the property would
            // silently stop the tracking.
            if (e.PropertyName == "ItemsSource") Subscribe();
        };
        // The first call sets visibility for the current source and starts watching it.
        Subscribe();
    }
}
