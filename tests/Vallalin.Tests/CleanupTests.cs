/*
 * Exercises the startup-entry lister, the disk cleaner and the browser wipe against files and
 * registry values each test creates for itself. Startup tests write values under the per-user and
 * machine Run keys and read them back through Autoruns.List. They filter by a random suffix so
 * other entries are ignored, and delete the values in finally blocks. Cleaning tests point a
 * category at a private folder and call Analyze before Clean. They also drive the elevated path
 * through Defender.RunAdmin and the main form's cleaning page, where analysis must finish before
 * the run button is pressed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Vallalin.Tests
{
    public class CleanupTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Machine.Use runs before each test body.
        /// </summary>
        public CleanupTests() { Machine.Use(); }

        /// <summary>
        /// The per-user and machine Run keys share this relative path; the tests open it under both
        /// CurrentUser and LocalMachine.
        /// </summary>
        private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void StartupListPutsSuspiciousFirstAndDisablingSticks()
        {
            // Every name the test creates ends in this six-character suffix, so filtering with
            // EndsWith(tag) skips real startup entries and leftovers from earlier runs.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            Directory.CreateDirectory(Path.Combine(Machine.Root, "tmp"));
            // An existing executable under the tmp folder is the entry expected to rank as most
            // suspicious, at level 2.
            string tmpExe = Path.Combine(Machine.Root, "tmp", "upd" + tag + ".exe");
            File.WriteAllText(tmpExe, "MZ");
            // The test's own output folder, so this entry's file exists and its level depends only
            // on whether that folder looks temporary.
            string ok = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Vallalin.exe");
            // The per-user startup folder; a .bat placed here must be listed with the
            // startup-folder source label.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "notes" + tag + ".bat"), "echo");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Run))
            {
                // Quoted path plus an argument: the check on ok2.File below proves List strips
                // both the quotes and --tray, keeping only the executable path.
                k.SetValue("Ok" + tag, "\"" + ok + "\" --tray");
                // Unquoted path to a file that does not exist, with a switch; expected at level 1
                // with the file-not-found reason.
                k.SetValue("Gone" + tag, "C:\\Old\\gone" + tag + ".exe /min");
                k.SetValue("Tmp" + tag, tmpExe);
            }
            try
            {
                // A checkout under a temp folder puts every file here on a path Guard rightly finds odd.
                int odd = Guard.TempReason(AppDomain.CurrentDomain.BaseDirectory) != null ? 1 : 0;
                List<StartupItem> l = Autoruns.List().FindAll(delegate(StartupItem i) { return i.Name.EndsWith(tag); });
                // Level-2 names in list order: with a temp-looking checkout the .bat also reaches
                // level 2 and comes before Tmp; with odd = 0 only Tmp is level 2.
                Assert.Equal(odd == 1 ? new[] { "notes" + tag, "Tmp" + tag } : new[] { "Tmp" + tag }, l.FindAll(delegate(StartupItem i) { return i.Level == 2; }).ConvertAll(delegate(StartupItem i) { return i.Name; }));
                // Holds because List puts the most suspicious entries first and FindAll keeps that
                // order.
                Assert.Equal(2, l[0].Level);
                StartupItem ok2 = l.Find(delegate(StartupItem i) { return i.Name == "Ok" + tag; });
                // The healthy entry scores 0, or 1 when the checkout path itself is odd, so odd
                // doubles as its expected level.
                Assert.Equal(odd, ok2.Level);
                Assert.Equal(ok, ok2.File);
                Assert.Equal("Реестр (пользователь)", ok2.Source);
                StartupItem gone = l.Find(delegate(StartupItem i) { return i.Name == "Gone" + tag; });
                Assert.Equal(1, gone.Level);
                Assert.StartsWith("Файл не найден", gone.Reason);
                StartupItem bat = l.Find(delegate(StartupItem i) { return i.Name == "notes" + tag; });
                Assert.Equal("Папка «Автозагрузка»", bat.Source);
                // Expected level is 1 + odd: 1 normally, 2 when the checkout path looks temporary.
                Assert.Equal(1 + odd, bat.Level);

                string err;
                // Each change is checked through a fresh List call, so Enabled is read back anew
                // instead of taken from the in-memory ok2.
                Assert.True(Autoruns.SetEnabled(ok2, false, out err));
                Assert.False(Autoruns.List().Find(delegate(StartupItem i) { return i.Name == "Ok" + tag; }).Enabled);
                Assert.True(Autoruns.SetEnabled(ok2, true, out err));
                Assert.True(Autoruns.List().Find(delegate(StartupItem i) { return i.Name == "Ok" + tag; }).Enabled);
            }
            finally
            {
                // throwOnMissingValue is false, so this cleanup still completes when a value is
                // already gone.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Run))
                    foreach (string n in new[] { "Ok", "Gone", "Tmp" }) k.DeleteValue(n + tag, false);
            }
        }

        [Fact]
        public void MachineWideEntriesChangeThroughTheAdminHelper()
        {
            string name = "Machine" + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Run)) k.SetValue(name, "/usr/bin/env");
            try
            {
                StartupItem it = Autoruns.List().Find(delegate(StartupItem i) { return i.Name == name; });
                // A LocalMachine value must be flagged NeedAdmin; SetEnabled then has to succeed
                // through the admin helper.
                Assert.True(it.NeedAdmin);
                string err;
                // err becomes the assertion message, so a failed helper call shows its error text.
                Assert.True(Autoruns.SetEnabled(it, false, out err), err);
                Assert.False(Autoruns.List().Find(delegate(StartupItem i) { return i.Name == name; }).Enabled);
            }
            finally { using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Run)) k.DeleteValue(name, false); }
        }

        [Fact]
        public void CleanupDeletesOnlyOldFilesAndCountsTheFreshAsSkipped()
        {
            // A unique folder per run keeps the old and fresh files apart from anything else.
            string dir = Path.Combine(Machine.Root, "Temp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string old = Path.Combine(dir, "old.tmp"), fresh = Path.Combine(dir, "fresh.tmp");
            File.WriteAllText(old, new string('x', 1000));
            File.WriteAllText(fresh, "y");
            // The old file is 1000 bytes and two days old; the fresh one is a single byte written
            // just now, which the age rule must keep.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-2));
            // The temp category's rules on a folder of the test's own, never the machine's temp.
            CleanCategory temp = Cleaner.Categories().Find(delegate(CleanCategory c) { return c.Key == "temp"; });
            // Replacing Dirs limits both Analyze and Clean to the test folder.
            temp.Dirs.Clear();
            temp.Dirs.Add(dir);
            Cleaner.Analyze(temp);
            // Analyze counts only what Clean would delete: 1000 bytes for the old file, not 1001
            // with the fresh byte.
            Assert.Equal(1000, temp.Size);
            CleanResult r = new CleanResult();
            Cleaner.Clean(temp, r);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(fresh));
            // Freed sums the deleted bytes (1000), and Skipped counts the fresh file kept by the
            // age rule.
            Assert.Equal(1000, r.Freed);
            Assert.Equal(1, r.Skipped);
            // Windows paths are single names here: a Chrome cache under "Google\Chrome\User Data" and the
            // update cache "SoftwareDistribution\Download" in the machine folder, cleaned by the admin helper.
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google\\Chrome\\User Data", "Default", "Cache");
            Directory.CreateDirectory(cache);
            File.WriteAllText(Path.Combine(cache, "data_1"), new string('c', 300));
            CleanCategory browsers = Cleaner.Categories().Find(delegate(CleanCategory c) { return c.Key == "browsers"; });
            Cleaner.Analyze(browsers);
            // The 300-byte cache file is counted even though it was just written, so this category
            // applies no age rule to it.
            Assert.Equal(300, browsers.Size);
            string wu = Path.Combine(Machine.Root, "SoftwareDistribution\\Download");
            Directory.CreateDirectory(wu);
            File.WriteAllText(Path.Combine(wu, "kb.cab"), new string('u', 500));
            string o, err;
            // RunAdmin takes a command and an argument; its output line starts with CLEAN, then
            // the 500 freed bytes, then the counts 1 and 0.
            Assert.True(Defender.RunAdmin(out o, out err, "clean", "wu"));
            Assert.StartsWith("CLEAN|500|1|0", o);
            Assert.False(File.Exists(Path.Combine(wu, "kb.cab")));
            // Crash reports: the admin helper may run as another account, so the page's own process
            // cleans those in the user's profile, and the helper those of the system.
            string dump = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps", "app.dmp");
            string mini = Path.Combine(Machine.Root, "Minidump", "sys.dmp");
            foreach (string f in new[] { dump, mini }) { Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, "d"); }
            // Through the helper, wer removes only the system minidump and leaves the profile's
            // dump in place.
            Assert.True(Defender.RunAdmin(out o, out err, "clean", "wer"));
            Assert.True(File.Exists(dump));
            Assert.False(File.Exists(mini));
            // The minidump is written again so the form's run below has both a profile file and a
            // system file to remove.
            File.WriteAllText(mini, "d");
            Machine.WithForm(delegate(MainForm f)
            {
                // Analysis runs in the background; Pump waits for cleanBusy to drop before the run
                // button is clicked.
                Machine.Call(Machine.Get<FlatButton>(f, "cleanAnalyze"), "OnClick", EventArgs.Empty);
                Assert.True(Machine.Pump(delegate { return !Machine.Get<bool>(f, "cleanBusy"); }));
                // Only the wer toggle stays on, so the run touches crash reports alone.
                foreach (KeyValuePair<string, ToggleSwitch> t in Machine.Get<Dictionary<string, ToggleSwitch>>(f, "cleanToggles")) t.Value.Checked = t.Key == "wer";
                // AnswerYes confirms the prompt so the click goes ahead.
                Machine.AnswerYes(delegate { Machine.Call(Machine.Get<FlatButton>(f, "cleanRun"), "OnClick", EventArgs.Empty); });
                // Passes only when both files are gone: the profile dump is removed by the form's
                // process and the system one by the helper.
                Assert.True(Machine.Pump(delegate { return !Machine.Get<bool>(f, "cleanBusy") && !File.Exists(dump) && !File.Exists(mini); }));
            });
        }

        [Fact]
        public void BrowserWipeTakesHistoryAndCookiesKeepsBookmarksAndPasswordsUnlessAsked()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A browser profile holding history, cookies, bookmarks and saved logins, plus a Local
            // Storage folder.
            string chrome = Path.Combine(local, "Google\\Chrome\\User Data", "Default");
            Directory.CreateDirectory(Path.Combine(chrome, "Local Storage"));
            foreach (string f in new[] { "History", "Cookies", "Bookmarks", "Login Data" }) File.WriteAllText(Path.Combine(chrome, f), f);
            File.WriteAllText(Path.Combine(chrome, "Local Storage", "x.ldb"), "x");
            // A second browser profile under a Profiles folder, with its own cookie, history and
            // login files.
            string ff = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla\\Firefox\\Profiles", "abc.default");
            Directory.CreateDirectory(ff);
            foreach (string f in new[] { "prefs.js", "cookies.sqlite", "places.sqlite", "logins.json" }) File.WriteAllText(Path.Combine(ff, f), f);

            // false keeps passwords: history, cookies and Local Storage go, bookmarks and logins
            // stay; in the second profile places.sqlite and logins.json survive.
            Cleaner.WipeBrowsers(false);
            Assert.False(File.Exists(Path.Combine(chrome, "History")));
            Assert.False(File.Exists(Path.Combine(chrome, "Cookies")));
            Assert.False(Directory.Exists(Path.Combine(chrome, "Local Storage")));
            Assert.True(File.Exists(Path.Combine(chrome, "Bookmarks")));
            Assert.True(File.Exists(Path.Combine(chrome, "Login Data")));
            Assert.False(File.Exists(Path.Combine(ff, "cookies.sqlite")));
            Assert.True(File.Exists(Path.Combine(ff, "places.sqlite")));
            Assert.True(File.Exists(Path.Combine(ff, "logins.json")));
            // true adds saved passwords to the wipe, removing Login Data and logins.json.
            Cleaner.WipeBrowsers(true);
            Assert.False(File.Exists(Path.Combine(chrome, "Login Data")));
            Assert.False(File.Exists(Path.Combine(ff, "logins.json")));
        }
    }
}
