/*
 * Defines the app's top-level Shell, whose content comes from its partial markup definition.
 */
namespace EucAppProject.Mobile;

using System.Runtime.CompilerServices;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using EucAppProject.Mobile.Pages;

public partial class AppShell : global::Microsoft.Maui.Controls.Shell
{
    public AppShell()
    {
        // Builds that markup-declared content; skipping it leaves the shell empty.
        this.InitializeComponent();
    }
}
