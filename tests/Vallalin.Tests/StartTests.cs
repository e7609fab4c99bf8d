/*
 * Checks that settings written by one Settings instance can be read by a new one with their types
 * kept, and that the main form builds all its pages at start and shows only the home page. The
 * form's private pages dictionary and current page name are read through Machine.Get.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace Vallalin.Tests
{
    public class StartTests
    {
        public StartTests() { Machine.Use(); }

        [Fact]
        public void SavedSettingsAreThereAfterRestart()
        {
            Settings a = new Settings();
            a.Set("AvTab", "excl");
            a.Set("Notify", false);
            a.Set("DailyHour", "7");
            Settings b = new Settings();
            Assert.Equal("excl", b.Get("AvTab", "journal"));
            Assert.False(b.GetB("Notify", true));
            // GetI parses the stored "7", so the default of 13 is not used.
            Assert.Equal(7, b.GetI("DailyHour", 13));
            Assert.Equal(6, b.GetI("WeeklyDay", 6));
        }

        [Fact]
        public void MainFormBuildsEveryPageAndShowsHome()
        {
            Machine.WithForm(delegate(MainForm f)
            {
                Dictionary<string, Control> pages = Machine.Get<Dictionary<string, Control>>(f, "pages");
                // Every page key the navigation uses must be built up front. Each key is passed as
                // the assert message, so a failure names the missing page.
                foreach (string k in new[] { "home", "scan", "update", "quarantine", "journal", "excl", "startup", "vt", "sbx", "clean", "settings" })
                    Assert.True(pages.ContainsKey(k), k);
                Assert.Equal("home", Machine.Get<string>(f, "current"));
                Assert.True(pages["home"].Visible);
                Assert.False(pages["scan"].Visible);
            });
        }
    }
}
