/*
 * Drives the main window through the disposable Dashboard helper: one test checks that every named
 * page is built, that Overview shows first and that a window bar exists, and the other clicks
 * sidebar entries and settings tiles and checks which page becomes visible.
 */
using System.Linq;
using Xunit;

public class WindowTests
{
    [Fact]
    public void MainWindowBuildsEveryPageAndOpensOnTheOverview()
    {
        using (var dashboard = new Dashboard())
        {
            // Each name must be a key in Pages, so a missing or renamed page fails the test.
            foreach (var page in new[] { "Overview", "Mining details", "Mining settings", "Power profiles", "Game priority", "Wallet", "Diagnostics", "App lock", "Prices & electricity", "Updates", "Settings", "How it works", "Support" })
                Assert.Contains(page, dashboard.Pages.Keys);
            Assert.Equal("Overview", dashboard.VisiblePage);
            Assert.Contains(Dashboard.All(dashboard.Form), c => c is BelterelWindowBar);
        }
    }

    [Fact]
    public void SidebarAndSettingsHubShowTheRightPage()
    {
        using (var dashboard = new Dashboard())
        {
            dashboard.Click("Settings");
            Assert.Equal("Settings", dashboard.VisiblePage);
            // Each entry pairs a tile caption with its expected page, split on the colon; no
            // caption or page name contains one.
            foreach (var tile in new[] { "Payout settings:Mining settings", "Currency & electricity:Prices & electricity", "Power settings:Power profiles", "Game priority:Game priority", "App lock:App lock", "Diagnostics:Diagnostics", "Updates:Updates", "How it works:How it works", "Support:Support" })
            {
                // Going back to Settings before each tile click starts every click from the hub,
                // whatever page the previous tile opened.
                dashboard.Click("Settings");
                dashboard.Click(dashboard.Pages["Settings"], tile.Split(':')[0]);
                Assert.Equal(tile.Split(':')[1], dashboard.VisiblePage);
            }
            dashboard.Click("Settings");
            dashboard.Click(dashboard.Pages["Settings"], "How it works");
            // Back on How it works must lead to Settings.
            dashboard.Click(dashboard.Pages["How it works"], "Back");
            Assert.Equal("Settings", dashboard.VisiblePage);
            dashboard.Click("Wallet");
            Assert.Equal("Wallet", dashboard.VisiblePage);
            // The sidebar entry "Mining" is expected to show the Overview page, not a page of that
            // name.
            dashboard.Click("Mining");
            Assert.Equal("Overview", dashboard.VisiblePage);
        }
    }
}
