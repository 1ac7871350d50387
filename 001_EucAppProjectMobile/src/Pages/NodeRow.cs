using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace EucAppProject.Mobile.Pages;

/// <summary>View-model for a node row. Carries path context for search results, and refreshes <see cref="MetaLine"/> and the row colours in place after an "open" without rebinding.</summary>
public class NodeRow : BindableObject
{
    private readonly bool _showPath;
    public GeoNodeDto Node { get; private set; }

    public NodeRow(GeoNodeDto node, bool showPath = false)
    {
        Node = node;
        _showPath = showPath;
    }

    public string Name => Node.Name;
    public bool HasChildren => Node.HasChildren;

    public string MetaLine
    {
        get
        {
            if (_showPath)
            {
                // A search hit with no path falls back to its type name; that fallback may still
                // be blank.
                var p = string.IsNullOrWhiteSpace(Node.FullPath) ? Node.TypeName : Node.FullPath;
                return Node.HasCommunity ? L.F("community.meta.with_chat", p) : p;
            }
            var parts = new List<string>(4);
            if (!string.IsNullOrWhiteSpace(Node.TypeName)) parts.Add(Node.TypeName);
            if (Node.ObjectsBelow > 0) parts.Add(L.F("community.meta.inside", Node.ObjectsBelow));
            // Uses the plural-aware lookup with the count, unlike the object total above, which is
            // formatted as a plain value.
            if (Node.CommunitiesBelow > 0) parts.Add(L.N("community.meta.communities.n", Node.CommunitiesBelow));
            if (Node.HasCommunity) parts.Add(L.T("community.meta.has_chat"));
            // With no type, nothing below and no chat, the row shows the "bottom" text instead of
            // an empty line.
            return parts.Count > 0 ? string.Join("  ·  ", parts) : L.T("community.meta.bottom");
        }
    }

    // Accent colour means "its conversation is open"; the glyph says "go deeper" vs "open here".
    public Color SpokeColor => Node.HasCommunity ? Accent : BorderIdle;
    public string ActionGlyph => Node.HasCommunity ? "➜" : "+";
    public Color ActionFg => Node.HasCommunity ? Accent : TextMuted;
    public Color ActionBg => Node.HasCommunity ? SurfaceActive : Surface;
    public Color ActionStroke => Node.HasCommunity ? Accent : BorderIdle;

    public void MarkHasCommunity()
    {
        // Node is a record, so "with" builds a copy with HasCommunity set; other rows holding the
        // old instance keep the old value. Every property derived from HasCommunity must be raised
        // below, or its binding keeps showing the pre-open state.
        Node = Node with { HasCommunity = true };
        OnPropertyChanged(nameof(MetaLine));
        OnPropertyChanged(nameof(SpokeColor));
        OnPropertyChanged(nameof(ActionGlyph));
        OnPropertyChanged(nameof(ActionFg));
        OnPropertyChanged(nameof(ActionBg));
        OnPropertyChanged(nameof(ActionStroke));
    }

    // Theme accessors — read live (not cached) so a row tracks the active theme.
    static Color Res(string key) => Application.Current.Resources.TryGetValue(key, out var v) && v is Color c ? c : Ui.Muted;
    static Color Accent => Res("Accent");
    static Color TextMuted => Res("TextMuted");
    static Color Surface => Res("Surface");
    static Color SurfaceActive => Res("SurfaceActive");
    static Color BorderIdle => Res("BorderIdle");
}
