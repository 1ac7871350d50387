/*
 * Starts the whole app headless under a fresh temp path, then checks that its first page is the
 * ride page and that the text rendering begins with a "== " header.
 */
using EucAppProject.Host;
using EucAppProject.Mobile;
using EucAppProject.Mobile.Pages;
using Xunit;

namespace EucAppProject.Tests;

// The host installs process-wide hooks (dispatcher, Essentials): this test runs alone.
[CollectionDefinition("host", DisableParallelization = true)]
public class HostCollection;

[Collection("host")]
public class HostStartTests
{
    [Fact]
    public void The_app_starts_headless_and_shows_its_first_page()
    {
        HeadlessPlatform.Install(Path.Combine(Path.GetTempPath(), "euc-host-test-" + Guid.NewGuid().ToString("N")));
        var view = new TextView(HeadlessPlatform.Start(MauiProgram.CreateMauiApp));
        // The main loop is pumped for half a second so startup work can finish before the current
        // page is checked.
        HeadlessPlatform.Pump(500);
        Assert.IsType<RidePage>(view.Current);
        Assert.StartsWith("== ", view.Render());
    }
}
