namespace EucAppProject.Mobile.Controls;

/// <summary>
/// Rozwiązuje stronę-hosta dla dialogów i alertów. Strona, która ma już handler, jest
/// hostem sama dla siebie. W przeciwnym razie dialog przechodzi przez Shell.Current.CurrentPage
/// albo stronę pierwszego okna aplikacji. Jeżeli hosta nie ma,
/// zwracamy stronę nietkniętą – zachowanie bez zmian.
/// </summary>
public static class PageDialogs
{
    public static Page Host(this Page page)
    {
        // A page with a handler is already attached to a window, so it can show dialogs itself.
        if (page.Handler is not null) return page;
        try
        {
            // Any failure while looking up Shell or the window falls back to the original page.
            return Shell.Current?.CurrentPage ?? Application.Current?.Windows.FirstOrDefault()?.Page ?? page;
        }
        catch { return page; }
    }
}
