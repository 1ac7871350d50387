/*
 * Loads a markdown file bundled with the app package, preferring a variant named after L.Lang when
 * that is not "ru", and shows it either as generated HTML in a WebView or, when no WebView was
 * created, as plain text in a scrolling label. The parameterless constructor decides which of the
 * two hosts exists, and OnAppearing starts the load. MarkdownToHtml walks the text line by line
 * with a small set of shared flags, turning each "## " heading into a collapsible details block
 * and collecting headings for a table of contents that is spliced in at a placeholder. BuildHtml
 * wraps that body in a themed page whose script handles internal links, expand and collapse
 * buttons, a back-to-top button and an optional first jump to _openId.
 */
using System.Text;
using System.Text.RegularExpressions;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Показывает markdown-справку (HELP.md / ROADMAP.md из Resources/Raw) на русском.
/// Markdown рендерится в HTML локально в приложении (без сети).
///
/// Навигация сделана сворачиваемой: длинный текст разбит на разделы,
/// которые раскрываются только по нажатию. В начале страницы есть
/// оглавление со всеми пунктами, прямо под ним — кнопки
/// «Раскрыть всё / Свернуть всё». Чтобы было удобно дойти до нужного
/// пункта, по нему можно одним нажатием перейти из оглавления: страница
/// сама раскроет нужный раздел и пролистает к нему. Внизу есть
/// кнопка ↑ для возврата к оглавлению. Из любого положения переход
/// работает в пределах уже загруженной страницы, без перезагрузки.
/// </summary>
public partial class HelpPage : ContentPage
{
    /// <summary>
    /// Defaults used by the parameterless constructor; the three-argument constructor overwrites
    /// both after chaining to it.
    /// </summary>
    private readonly string _file = "HELP.md";
    private readonly string _title = L.T("help.title");

    // Optional jump target: an anchor id (e.g. a version section), opened once the
    // content has rendered.
    private readonly string? _openId;

    // История версий (Resources/Raw).
    public const string VersionsFile = "VERSIONS.md";
    /// <summary>
    /// Stays null when the WebView runtime check fails, which switches LoadHelpAsync to the
    /// plain-label path; it is only assigned in the constructor.
    /// </summary>
    private WebView? _helpView;

    /// <summary>Open the rendered version history, scrolled to the section for <paramref name="version"/>.</summary>
    public static HelpPage Versions(string? version = null) =>
        new(VersionsFile, L.T("help.versions"), AppUpdateRule.Anchor(
            string.IsNullOrWhiteSpace(version) ? Shared.AppInfo.ProjectVersion : version));

    /// <summary>
    /// Chains to the parameterless constructor first, so InitializeComponent has run and the host
    /// has been chosen before the fields are replaced.
    /// </summary>
    public HelpPage(string file, string title, string openId) : this()
    {
        _file = file;
        _title = title;
        _openId = openId;
        TitleLabel.Text = title;
    }

    public HelpPage()
    {
        InitializeComponent();
        // Falls back to WebViewRuntimeNoop when there is no current platform application or no
        // IWebViewRuntime is registered.
        var runtime = Microsoft.Maui.IPlatformApplication.Current?.Services
                      .GetService<IWebViewRuntime>()
                  ?? new WebViewRuntimeNoop();
        // A WebView is created only when IsRelevant is false or IsAvailable() returns true;
        // otherwise HelpHost is filled later by LoadHelpAsync.
        if (!runtime.IsRelevant || runtime.IsAvailable())
        {
            _helpView = new WebView();
            HelpHost.Content = _helpView;
        }
        // If the WebView runtime is missing, LoadHelpAsync renders the markdown as
        // a plain, scrollable label instead.
    }

    /// <summary>
    /// Content is reloaded each time the page appears, so coming back to the page re-renders it and
    /// repeats the jump to _openId.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadHelpAsync();
    }

    /// <summary>
    /// Reads the markdown, then renders it into whichever host the constructor prepared; read
    /// failures become page text instead of an exception.
    /// </summary>
    private async Task LoadHelpAsync()
    {
        string md;
        try
        {
            // Translated help: Resources/Raw/HELP.<lang>.md wins, otherwise the original file is used.
            if (L.Lang != "ru" && _file.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The slice drops the three characters of ".md", so "HELP.md" with L.Lang
                    // equal to "en" opens "HELP.en.md".
                    await using var loc = await FileSystem.OpenAppPackageFileAsync(
                        _file[..^3] + "." + L.Lang + ".md");
                    using var locReader = new StreamReader(loc, Encoding.UTF8);
                    md = await locReader.ReadToEndAsync();
                }
                catch
                {
                    // Any failure opening or reading the localized file falls back to the base
                    // file; if that also throws, the outer catch handles it.
                    await using var s = await FileSystem.OpenAppPackageFileAsync(_file);
                    using var r = new StreamReader(s, Encoding.UTF8);
                    md = await r.ReadToEndAsync();
                }
            }
            else
            {
                await using var s = await FileSystem.OpenAppPackageFileAsync(_file);
                using var r = new StreamReader(s, Encoding.UTF8);
                md = await r.ReadToEndAsync();
            }
        }
        catch (Exception ex)
        {
            // The failure text built from _title and the exception message goes through the same
            // rendering below, so the error shows inside the page.
            md = L.F("help.load_failed", _title, ex.Message);
        }

        if (_helpView != null)
        {
            // The _openId value is passed through so the page can jump to that anchor once its
            // script runs.
            var html = BuildHtml(MarkdownToHtml(md), _openId);
            // The HTML is handed over as a string, so no file or network source is involved.
            _helpView.Source = new HtmlWebViewSource { Html = html };
        }
        else
        {
            // Нет WebView-runtime: обычный скроллящийся текст (без HTML-вёрстки,
            // но справка всё равно открывается — удаление runtime не ломает страницу).
            HelpHost.Content = new ScrollView
            {
                Content = new Label
                {
                    Text = L.F("help.no_webview", PlainText(md)),
                    Padding = new Thickness(6, 4),
                    FontSize = 14,
                },
            };
        }
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        // Back along the app's logical navigation stack.
        await Nav.Back(Navigation, this);
    }

    /// <summary>
    /// Strips the markup that would look noisy in the label fallback. Heading hashes and list
    /// dashes are left in place. Example: "See [setup](#build) **now**" becomes "See setup now".
    /// </summary>
    private static string PlainText(string md)
    {
        // Line endings are normalized first, the same way MarkdownToHtml does, so both paths see
        // identical text.
        md = md.Replace("\r\n", "\n").Replace("\r", "\n");
        md = Regex.Replace(md, @"<[^>]+>", "");             // inline HTML
        // Removes explicit heading ids, so "## Build {#build}" is shown as "## Build".
        md = Regex.Replace(md, @"\s*\{#[A-Za-z0-9_\-]+\}", ""); // heading anchor tags
        md = Regex.Replace(md, @"\[([^\]]+)\]\([^)]+\)", "$1"); // links
        // Only bold markers and backticks are removed; single-asterisk emphasis stays as written.
        md = md.Replace("**", "").Replace("`", "");
        return md;
    }

    /// <summary>Split a heading into its text and an optional stable anchor id.<para>
    /// Headings may carry an explicit id — <c>## Production build & flash {#build}</c> —
    /// which becomes the <c>id</c> attribute of the rendered heading (and of the matching
    /// TOC link). Explicit ids beat auto-generated ones: the docs are written in Russian,
    /// so a slug of the heading text is unusable as a URL.</para></summary>
    private static KeyValuePair<string, string?> SplitAnchor(string heading)
    {
        // The lazy first group lets the trailing \s* absorb the spaces before the brace. For
        // "Build & flash {#build}" the pair is ("Build & flash", "build"). An id with other
        // characters, such as "{#my id}", does not match and stays in the title.
        var m = Regex.Match(heading, @"^(.*?)\s*\{#([A-Za-z0-9_\-]+)\}\s*$");
        return m.Success
            ? new KeyValuePair<string, string?>(m.Groups[1].Value.Trim(), m.Groups[2].Value)
            : new KeyValuePair<string, string?>(heading.Trim(), null);
    }

    /// <summary>
    /// One "## " section as listed in the table of contents. Number counts sections from 1 in
    /// document order, and Children holds id and raw title pairs for its "### " headings.
    /// </summary>
    private sealed class Sec
    {
        public string Id = "";
        public string Title = "";
        public int Number;
        public readonly List<KeyValuePair<string, string>> Children = new(); // sub-headings
    }

    /// <summary>
    /// Converts the subset of markdown the help files use: "#", "##" and "###" headings, horizontal
    /// rules, "- " and "N." lists with indented continuation lines, raw "&lt;a id=" lines and
    /// paragraphs. A blank line ends the current list and paragraph but not the open section.
    /// </summary>
    private static string MarkdownToHtml(string md)
    {
        md = md.Replace("\r\n", "\n").Replace("\r", "\n");
        var lines = md.Split('\n');
        var sb = new StringBuilder();
        var toc = new List<Sec>();   // sections for the table of contents
        Sec? current = null;
        var paragraph = new StringBuilder();
        var item = new StringBuilder();
        bool inItem = false;
        string listTag = "";          // "ul", "ol" or ""
        bool sectionOpen = false;     // inside a collapsible <details> block
        bool hasToc = false;
        // Generated ids come from these counters. subIdx restarts per section, so "sub-2-3" is the
        // third "### " under the second "## ". A "### " before any section gets "sub-0-N".
        int num = 0;      // section number
        int subIdx = 0;   // sub-section number within the section

        // Emits the pending list item. It must run before another item starts or a list closes,
        // otherwise consecutive items would merge into one <li>.
        void FlushItem()
        {
            if (!inItem) return;
            sb.Append("<li>").Append(Inline(item.ToString().Trim())).Append("</li>\n");
            item.Clear();
            inItem = false;
        }

        // Flushes the pending item first so the last <li> lands inside the list before it is
        // closed.
        void CloseList()
        {
            FlushItem();
            if (listTag.Length > 0)
            {
                sb.Append("</").Append(listTag).Append(">\n");
                listTag = "";
            }
        }

        void FlushParagraph()
        {
            if (paragraph.Length > 0)
            {
                sb.Append("<p>").Append(Inline(paragraph.ToString().Trim())).Append("</p>\n");
                paragraph.Clear();
            }
        }

        void FlushAll()
        {
            CloseList();
            FlushParagraph();
        }

        // Flushes pending content so it ends inside the section, then closes the secbody div and
        // the details block in the reverse of their opening order.
        void CloseSection()
        {
            FlushAll();
            if (sectionOpen)
            {
                sb.Append("</div>\n</details>\n");
                sectionOpen = false;
            }
        }

        // Repeated items of the same kind share one list; switching from "- " to "1." lines closes
        // the ul and opens an ol.
        void OpenList(string tag)
        {
            if (listTag == tag) return;
            CloseList();
            sb.Append('<').Append(tag).Append(">\n");
            listTag = tag;
        }

        foreach (var raw in lines)
        {
            // Only trailing whitespace is removed here, so leading indentation is still there for
            // the continuation check below.
            var line = raw.TrimEnd();
            if (line.Length == 0)
            {
                FlushAll();
                continue;
            }

            // Counts leading whitespace characters; a tab counts as one, so any indent at all
            // marks a continuation line.
            int indent = line.Length - line.TrimStart().Length;
            string trimmed = line.TrimStart();

            // A raw anchor line is copied verbatim so goTo can find its id; it breaks any open
            // paragraph or list.
            if (trimmed.StartsWith("<a id=", StringComparison.OrdinalIgnoreCase))
            {
                FlushAll();
                sb.Append(trimmed).Append('\n');   // explicit anchor target
                continue;
            }

            if (trimmed == "---" || trimmed == "***" || trimmed == "___")
            {
                FlushAll();
                sb.Append("<hr/>\n");
            }
            else if (trimmed.StartsWith("### "))
            {
                FlushAll();
                // A "### " heading does not close the section, so it renders inside the current
                // details body.
                var (h3Title, h3Anchor) = SplitAnchor(trimmed.Substring(4));
                subIdx++;
                var subId = h3Anchor ?? $"sub-{num}-{subIdx}";
                sb.Append("<h3 id=\"").Append(subId).Append("\">")
                  .Append(Inline(h3Title)).Append("</h3>\n");
                // When no "## " has been seen yet, current is null; the heading is still rendered
                // but left out of the table of contents.
                current?.Children.Add(new KeyValuePair<string, string>(subId, h3Title));
            }
            else if (trimmed.StartsWith("## "))
            {
                // Any open section is closed before a new one starts, so sections never nest.
                CloseSection();
                var (h2Title, h2Anchor) = SplitAnchor(trimmed.Substring(3));
                num++;
                subIdx = 0;
                var secId = h2Anchor ?? $"sec-{num}";
                current = new Sec { Id = secId, Title = h2Title, Number = num };
                toc.Add(current);
                // The placeholder is written once, just before the first section, so the table of
                // contents follows any title and intro text.
                if (!hasToc)
                {
                    sb.Append("<!--TOC-->\n");
                    hasToc = true;
                }
                sb.Append("<details class=\"sec\" id=\"").Append(secId).Append("\">\n")
                  .Append("<summary>").Append(Inline(h2Title)).Append("</summary>\n")
                  .Append("<div class=\"secbody\">\n");
                sectionOpen = true;
            }
            else if (trimmed.StartsWith("# "))
            {
                // A "# " heading ends the open section so the h1 sits outside any details block;
                // its anchor, if present, is dropped and the h1 gets no id.
                CloseSection();
                var (h1Title, _) = SplitAnchor(trimmed.Substring(2));
                sb.Append("<h1>").Append(Inline(h1Title)).Append("</h1>\n");
            }
            else if (trimmed.StartsWith("- "))
            {
                // A list line ends any running paragraph before the item starts.
                FlushParagraph();
                FlushItem();
                OpenList("ul");
                item.Append(trimmed.Substring(2));
                inItem = true;
            }
            else
            {
                // "12. Flash firmware" becomes an ol item "Flash firmware". The written number is
                // discarded and the browser numbers the list itself.
                var m = Regex.Match(trimmed, @"^\d+\.\s+(.*)$");
                if (m.Success)
                {
                    FlushParagraph();
                    FlushItem();
                    OpenList("ol");
                    item.Append(m.Groups[1].Value);
                    inItem = true;
                }
                else if (inItem && indent > 0)
                {
                    // An indented line while an item is open is joined to that item with a space
                    // instead of starting a paragraph.
                    item.Append(' ').Append(trimmed);
                }
                else
                {
                    // A non-indented plain line ends any list, and consecutive lines are joined
                    // with spaces into one paragraph.
                    CloseList();
                    if (paragraph.Length > 0) paragraph.Append(' ');
                    paragraph.Append(trimmed);
                }
            }
        }

        // Closes whatever is still open at the end of the text, including the last section.
        CloseSection();

        var result = sb.ToString();
        // Without any "## " heading there is no placeholder and no table of contents.
        if (hasToc)
            result = result.Replace("<!--TOC-->", BuildToc(toc));
        return result;
    }

    /// <summary>
    /// Builds a single-quoted JavaScript string literal. Backslashes are doubled first so the
    /// escapes added for quotes are not doubled again: "it's" becomes 'it\'s'.
    /// </summary>
    private static string Js(string s) =>
        "'" + s.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

    /// <summary>
    /// The tochead id is what the page script looks up to attach the expand and collapse buttons.
    /// </summary>
    private static string BuildToc(List<Sec> toc)
    {
        var sb = new StringBuilder();
        sb.Append("<nav class=\"toc\">\n");
        sb.Append("<div class=\"toc-head\" id=\"tochead\">")
          .Append("<span>").Append(L.T("help.toc")).Append("</span>")
          .Append("</div>\n");
        foreach (var s in toc)
        {
            // A section without sub-headings gets a flat row where both the name and the arrow are
            // links to the section.
            if (s.Children.Count == 0)
            {
                sb.Append("<div class=\"toc-row\">")
                  .Append("<span class=\"toc-num\">").Append(s.Number).Append("</span>")
                  .Append("<a class=\"toc-name toc-flat\" href=\"#").Append(s.Id).Append("\">")
                  .Append(s.Title).Append("</a>")
                  .Append("<a class=\"toc-go\" href=\"#").Append(s.Id).Append("\">&#8594;</a>")
                  .Append("</div>\n");
            }
            else
            {
                // A section with sub-headings gets a nested details block: tapping the summary
                // toggles the sub-heading list, while the arrow link jumps to the section.
                sb.Append("<details class=\"toc-sec\">\n")
                  .Append("<summary>")
                  .Append("<span class=\"toc-num\">").Append(s.Number).Append("</span>")
                  .Append("<span class=\"toc-name\">").Append(s.Title).Append("</span>")
                  .Append("<a class=\"toc-go\" href=\"#").Append(s.Id).Append("\">&#8594;</a>")
                  .Append("</summary>\n<ul>\n");
                foreach (var c in s.Children)
                    sb.Append("<li><a href=\"#").Append(c.Key).Append("\">")
                      .Append(c.Value).Append("</a></li>\n");
                sb.Append("</ul>\n</details>\n");
            }
        }
        sb.Append("</nav>\n");
        return sb.ToString();
    }

    /// <summary>
    /// Links are converted first, then bold before italic, so "**" is not read as two single
    /// asterisks, and code spans last. "**a** and *b*" becomes "&lt;strong&gt;a&lt;/strong&gt; and
    /// &lt;em&gt;b&lt;/em&gt;".
    /// </summary>
    private static string Inline(string s)
    {
        s = Regex.Replace(s, @"\[([^\]]+)\]\(([^)]+)\)",
            m =>
            {
                var text = m.Groups[1].Value;
                var url = m.Groups[2].Value.Trim();
                return $"<a href=\"{url}\">{text}</a>";
            });
        s = Regex.Replace(s, @"\*\*([^*]+)\*\*", "<strong>$1</strong>");
        s = Regex.Replace(s, @"(?<!\*)\*(?!\*)([^*]+)\*(?!\*)", "<em>$1</em>");
        s = Regex.Replace(s, @"`([^`]+)`", "<code>$1</code>");
        return s;
    }

    /// <summary>
    /// Only an openId made of letters, digits, underscore and hyphen is embedded in the goTo call;
    /// any other value gives no jump.
    /// </summary>
    private static string BuildHtml(string body, string? openId = null)
    {
        // Optional one-shot jump target. Only plain ids are accepted; the jump reuses
        // goTo(), the same mechanism the TOC links use: it opens the enclosing <details>
        // blocks and scrolls the target into view.
        string anchorScript = openId != null && System.Text.RegularExpressions.Regex.IsMatch(openId, "^[A-Za-z0-9_-]+$")
            ? $"goTo('{openId}');"
            : "";
        // An interpolated verbatim string, so literal CSS and JS braces are doubled and attribute
        // quotes are doubled. The click listener uses the capture phase so internal links are
        // handled before a summary toggles. goTo opens the target and every enclosing details
        // block, then scrolls after 40 ms so the layout reflects the opened blocks. anchorScript
        // runs last inside the same function, after goTo and the buttons exist.
        return $@"<!DOCTYPE html>
<html lang=""ru"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1, maximum-scale=1, user-scalable=no"">
<meta name=""color-scheme"" content=""{UiThemeSwitchRule.HelpColorScheme(UiTheme.P)}"">
<style>
  :root {{ {UiThemeSwitchRule.HelpCssVars(UiTheme.P, UiTheme.Current)} }}
  * {{ box-sizing: border-box; }}
  html {{ scroll-behavior: smooth; }}
  body {{
    margin: 0; padding: 16px 16px 80px 16px;
    background: var(--bg); color: var(--text);
    font-family: -apple-system, Roboto, ""Segoe UI"", sans-serif;
    font-size: 16px; line-height: 1.6;
    -webkit-text-size-adjust: 100%;
  }}
  h1 {{ font-size: 1.6em; margin: 0.2em 0 0.4em; color: var(--text); }}
  h3 {{ font-size: 1.06em; margin: 1.2em 0 0.4em; color: var(--text); }}
  p {{ margin: 0.6em 0; }}
  ul, ol {{ margin: 0.5em 0; padding-left: 1.4em; }}
  li {{ margin: 0.35em 0; }}
  a {{ color: var(--accent); text-decoration: none; }}
  a:active {{ opacity: 0.6; }}
  hr {{ border: none; border-top: 1px solid var(--border); margin: 1.4em 0; }}
  code {{
    background: var(--card); color: var(--accent);
    padding: 0.1em 0.35em; border-radius: 4px; font-size: 0.9em;
  }}
  strong {{ color: var(--text); }}
  em {{ color: var(--muted); font-style: italic; }}

  /* --- Table of contents --- */
  .toc {{
    background: var(--card); border: 1px solid var(--border);
    border-radius: 10px; padding: 4px 12px 8px; margin: 14px 0 20px;
  }}
  .toc-head {{
    display: flex; align-items: center; gap: 8px; flex-wrap: wrap;
    padding: 12px 0 10px; color: var(--muted);
    font-size: 0.78em; font-weight: 700;
    letter-spacing: 0.08em; text-transform: uppercase;
  }}
  .tbtn {{
    background: transparent; border: 1px solid var(--border);
    color: var(--accent); border-radius: 6px; padding: 5px 9px;
    font-family: inherit; font-size: 1.1em; letter-spacing: 0;
    text-transform: none; font-weight: 400;
  }}
  details.toc-sec > summary, .toc-row {{
    display: flex; align-items: center; gap: 10px;
    padding: 11px 0; border-top: 1px solid var(--border);
    list-style: none; cursor: pointer;
  }}
  details.toc-sec > summary::-webkit-details-marker {{ display: none; }}
  .toc-num {{
    min-width: 1.7em; color: var(--muted); font-size: 0.92em;
  }}
  .toc-name {{ flex: 1; color: var(--text); }}
  a.toc-flat {{ color: var(--text); }}
  .toc-go {{ color: var(--accent); font-size: 1.15em; padding: 0 4px 0 10px; }}
  details.toc-sec > summary .toc-name::after {{ content: ' \25B8'; color: var(--muted); }}
  details.toc-sec[open] > summary .toc-name::after {{ content: ' \25BE'; color: var(--accent); }}
  .toc ul {{ margin: 2px 0 12px; padding-left: 2.5em; }}
  .toc li {{ margin: 7px 0; }}
  .toc li a {{ color: var(--muted); }}

  /* --- Collapsible sections --- */
  details.sec {{ border-top: 1px solid var(--border); scroll-margin-top: 6px; }}
  details.sec > summary {{
    display: flex; align-items: center; gap: 10px;
    padding: 14px 2px; list-style: none; cursor: pointer;
    font-size: 1.2em; font-weight: 600; color: var(--accent);
  }}
  details.sec > summary::-webkit-details-marker {{ display: none; }}
  details.sec > summary::after {{ content: '\25B8'; margin-left: auto; color: var(--muted); font-weight: 400; }}
  details.sec[open] > summary::after {{ content: '\25BE'; color: var(--accent); }}
  .secbody {{ padding: 0 2px 16px; }}
  h3 {{ scroll-margin-top: 8px; }}

  /* --- Back-to-top button --- */
  .upbtn {{
    position: fixed; right: 14px; bottom: 18px;
    width: 42px; height: 42px; line-height: 40px; text-align: center;
    border-radius: 21px; background: var(--card);
    border: 1px solid var(--border); color: var(--accent);
    font-size: 20px; opacity: 0.92;
  }}
</style>
<noscript><style>
  /* Without scripts, expand everything: a long page beats hidden text. */
  details.sec > .secbody {{ display: block !important; }}
  details.toc-sec > ul {{ display: block !important; }}
</style></noscript>
</head>
<body>
{body}
<script>
(function () {{
  function openUp(el) {{
    var n = el;
    while (n && n !== document.body) {{
      if (n.tagName && n.tagName.toLowerCase() === 'details') {{ n.open = true; }}
      n = n.parentNode;
    }}
  }}
  function goTo(id) {{
    var el = document.getElementById(id);
    if (!el) {{ return; }}
    if (el.tagName && el.tagName.toLowerCase() === 'details') {{ el.open = true; }}
    openUp(el);
    setTimeout(function () {{ try {{ el.scrollIntoView(true); }} catch (e) {{}} }}, 40);
  }}
  // Intercept clicks on internal links BEFORE they reach
  // <summary> (else the TOC arrow would also collapse the item).
  document.addEventListener('click', function (e) {{
    var a = e.target;
    while (a && a !== document.body && (!a.tagName || a.tagName.toLowerCase() !== 'a')) {{
      a = a.parentNode;
    }}
    if (!a || !a.getAttribute) {{ return; }}
    var h = a.getAttribute('href');
    if (!h || h.charAt(0) !== '#') {{ return; }}
    e.preventDefault();
    e.stopPropagation();
    goTo(h.substring(1));
  }}, true);

  function setAll(v) {{
    var d = document.querySelectorAll('details.sec');
    for (var i = 0; i < d.length; i++) {{ d[i].open = v; }}
  }}
  var head = document.getElementById('tochead');
  if (head) {{
    var b1 = document.createElement('button');
    b1.className = 'tbtn';
    b1.appendChild(document.createTextNode({Js(L.T("help.expand_all"))}));
    b1.onclick = function () {{ setAll(true); }};
    var b2 = document.createElement('button');
    b2.className = 'tbtn';
    b2.appendChild(document.createTextNode({Js(L.T("help.collapse_all"))}));
    b2.onclick = function () {{ setAll(false); }};
    head.appendChild(b1);
    head.appendChild(b2);
  }}

  var up = document.createElement('div');
  up.className = 'upbtn';
  up.appendChild(document.createTextNode('↑'));
  up.onclick = function () {{ try {{ window.scrollTo(0, 0); }} catch (e) {{}} }};
  document.body.appendChild(up);
  {anchorScript}
}})();
</script>
</body>
</html>";
    }
}
