using EucAppProject.Mobile.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

// Application-level navigation chrome: the bottom tab bar added to pages in a section.
namespace EucAppProject.Mobile.Controls;

public static class Chrome
{
    // The tab each page belongs to, decided once, when the bar is attached. A
    // ConditionalWeakTable because the page object is the identity the navigation
    // events hand us again, and its entry goes with it.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Page, string> Tabs = new();

    // Where a page wants its tab to be, left by the navigation that is about to open it.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Page, string> Hints = new();

    // What a page knows about the tab it is on. Null for a page without a bar.
    public static string? TabOf(Page? page) =>
        page is not null && Tabs.TryGetValue(page, out var t) ? t : null;

    /// <summary>
    /// Failures are swallowed: a page without a remembered tab only loses where later pages come
    /// from.
    /// </summary>
    public static void Remember(Page page, string route)
    {
        try { Tabs.AddOrUpdate(page, route); }
        catch { /* not required for navigation to work */ }
    }

    public static void Hint(Page page, string route)
    {
        // Callers can still pass null despite the signature; nothing is recorded then.
        if (route is null)
            return;
        try { Hints.AddOrUpdate(page, route); }
        catch { /* orientation only */ }
    }

    // Attaches the bar to a full page and remembers its tab. Pages that don't want tabs
    // are only recorded.
    public static void Dress(Page page, Page? from)
    {
        // A page is dressed only once; a second navigation to it must not wrap the shell in
        // another shell.
        if (Tabs.TryGetValue(page, out _))
            return;

        var crumbs = FindCrumbs(page);
        var hint = Hints.TryGetValue(page, out var h) ? h : null;
        // The tab comes from the page's breadcrumb section, the tab of the page it was opened
        // from, and any hint left for it.
        var tab = PageChrome.PickTab(PageChrome.SectionOf(crumbs?.Labels), TabOf(from), hint);

        if (page is not ContentPage cp
            || !PageChrome.WantsTabs(page.GetType().Name)
            || cp.Content is null)
        {
            // Still recorded: a later page reached through here asks where it is coming from.
            Remember(page, tab);
            return;
        }

        var body = cp.Content;
        var bar = new BottomTabs(tab, true);

        // Built so the content can be put back if anything below fails. Detaching the
        // content and then not being able to rebuild is how a page ends up empty rather
        // than merely unbadged.
        Grid shell = new() { RowSpacing = 0 };
        shell.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        shell.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        // The body is detached before adding it to the shell, since a view can have only one
        // parent.
        cp.Content = null;
        try
        {
            shell.Add(body, 0, 0);
            shell.Add(bar, 0, 1);
            cp.Content = shell;
        }
        catch
        {
            try { shell.Clear(); } catch { }
            cp.Content = body;
            // The original content is restored and the failure rethrown, so the page stays usable
            // but the error is not hidden.
            throw;
        }

        // Recorded only after success, so a failed page is tried again on its next visit.
        Remember(page, tab);
    }

    // Shows or hides the bar a page was dressed with.
    public static void SetTabsVisible(Page page, bool visible)
    {
        try
        {
            // Only a page whose content is the Grid shell built by Dress, with a BottomTabs child,
            // is affected.
            if (page is ContentPage cp && cp.Content is Grid shell)
            {
                foreach (var c in shell.Children)
                    if (c is BottomTabs bar && bar.IsVisible != visible)
                        bar.IsVisible = visible;
            }
        }
        catch { /* cosmetic */ }
    }

    private static BreadcrumbBar? FindCrumbs(Page page)
    {
        try
        {
            // The first BreadcrumbBar anywhere in the page's visual tree is used.
            foreach (var v in page.GetVisualTreeDescendants())
                if (v is BreadcrumbBar b)
                    return b;
        }
        catch { /* absent on most pages */ }
        return null;
    }
}
