/*
 * Checks the Defender wrapper end to end. A scan of an infected folder quarantines the test file,
 * and the journal, the quarantine list, restore with exclusion, exclusion changes and the status
 * are then read back through Defender's static methods. Each infected-file test starts with Scan,
 * whose run must return 2, while a clean folder returns 0. The remaining tests cover the pure
 * helpers (status rules, error text, argument quoting, exclusion risk) and the form's decision
 * flow after a detection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Vallalin.Tests
{
    public class DefenderTests
    {
        public DefenderTests() { Machine.Use(); }

        /// <summary>
        /// Runs a custom scan of one folder through MpJob and returns the path of the test file the
        /// scan should have removed; QuoteArg keeps spaces in the folder intact.
        /// </summary>
        private static string Scan(string folder)
        {
            StringBuilder log = new StringBuilder();
            Assert.Equal(2, new MpJob().Run("-Scan -ScanType 3 -File " + Defender.QuoteArg(folder), log));
            return Path.Combine(folder, "eicar.com");
        }

        [Fact]
        public void JournalListsAScanDetectionNewestFirst()
        {
            string file = Scan(Machine.InfectedFolder("journal"));
            List<Detection> list = Defender.GetDetections();
            // GetDetections lists newest first, so index 0 is this test's scan even if earlier
            // tests left detections.
            Detection d = list[0];
            Assert.Equal("Virus:DOS/EICAR_Test_File", d.Name);
            Assert.Contains(file, d.Files);
            Assert.Equal("В карантине", Defender.StatusText(d.StatusId));
            Assert.Equal("Критическая", Defender.SeverityText(d.Severity));
            // A quarantined status counts as safe; clean.txt beside the file stays, so only the
            // detected file is removed.
            Assert.True(Defender.StatusIsSafe(d.StatusId));
            Assert.True((DateTime.Now - d.Time).TotalMinutes < 5);
            Assert.False(File.Exists(file));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(file), "clean.txt")));
        }

        [Fact]
        public void QuarantineRestoreWithExclusionPutsTheFileBack()
        {
            string file = Scan(Machine.InfectedFolder("restore"));
            string err; bool need;
            List<QItem> q = Defender.GetQuarantine(true, out err, out need);
            QItem it = q.Find(delegate(QItem x) { return x.Path == file; });
            Assert.NotNull(it);
            // When is compared with UtcNow, so quarantine times are UTC, while PurgeDate takes
            // local time.
            Assert.True(Math.Abs((DateTime.UtcNow - it.When).TotalMinutes) < 5);
            // PurgeDate adds 90 days: an item quarantined at noon local time is purged at noon 90
            // days later.
            Assert.Equal(it.When.ToLocalTime().AddDays(90), Defender.PurgeDate(it.When.ToLocalTime()));

            // Takes the threat name and a path, or null and a detection key as below, and returns
            // the refreshed quarantine list, or null with err set.
            List<QItem> after = Defender.RestoreElevated(it.Threat, file, null, out err);
            Assert.Null(err);
            Assert.DoesNotContain(after, delegate(QItem x) { return x.Path == file; });
            Assert.True(File.Exists(file));
            List<Excl> ex = Defender.GetExclusions(true, out err, out need);
            // A restore leaves two exclusions for the file, one of kind path and one of kind temp.
            Assert.Contains(ex, delegate(Excl e) { return e.Kind == "path" && e.Value == file; });
            Assert.Contains(ex, delegate(Excl e) { return e.Kind == "temp" && e.Value == file; });
            // A rescan now returns 0 and leaves the file, so the exclusion is in effect.
            Assert.Equal(0, new MpJob().Run("-Scan -ScanType 3 -File " + Defender.QuoteArg(Path.GetDirectoryName(file)), new StringBuilder()));
            Assert.True(File.Exists(file));
            // A decision that waits on this detection now finds it restored, not quarantined.
            Detection d = Defender.GetDetections().Find(delegate(Detection x) { return x.Files.Contains(file); });
            Assert.True(Defender.StatusIsUserChoice(d.StatusId));
            // The key is the threat id and the detection time in ticks joined by |; for a
            // detection already restored the call returns null and err reports the file is not in
            // quarantine.
            Assert.Null(Defender.RestoreElevated(it.Threat, null, d.ThreatId + "|" + d.Time.Ticks, out err));
            Assert.Contains("не попал в карантин", err);
        }

        [Fact]
        public void ExclusionsAreAddedAndRemoved()
        {
            string err;
            // Adds (true) or removes (false) an exclusion of the given kind and returns the
            // updated list.
            List<Excl> l = Defender.ChangeExclusion(true, "ext", "iso", out err);
            Assert.Contains(l, delegate(Excl e) { return e.Kind == "ext" && e.Value == "iso"; });
            l = Defender.ChangeExclusion(false, "ext", "iso", out err);
            Assert.DoesNotContain(l, delegate(Excl e) { return e.Kind == "ext"; });
            // Removing a temp-kind entry through ChangeExclusion is refused: it returns null and
            // sets err.
            Assert.Null(Defender.ChangeExclusion(false, "temp", "/x", out err));
            Assert.NotNull(err);
        }

        [Fact]
        public void StatusComesFromTheMachineAndFailsWhenDefenderIsMissing()
        {
            DefStatus s = Defender.GetStatus();
            Assert.True(s.Ok);
            Assert.Equal(0, s.Level);
            // Only the first dotted part of the version is compared, e.g. 1 from 1.463.101.0.
            Assert.Equal("1.463.101.0".Split('.')[0], s.SigVersion.Split('.')[0]);
            Assert.True(s.FirewallKnown && s.FirewallOn);
            Assert.Equal("", s.OtherAv);
            // With this folder renamed, GetStatus reports Ok false at level 2 and GetDetections
            // throws; finally renames it back for later tests.
            string dir = Path.Combine(Machine.Root, "WMI", "root_Microsoft_Windows_Defender");
            Directory.Move(dir, dir + ".off");
            try
            {
                s = Defender.GetStatus();
                Assert.False(s.Ok);
                Assert.Equal(2, s.Level);
                Assert.Throws<System.Management.ManagementException>(delegate { Defender.GetDetections(); });
            }
            finally { Directory.Move(dir + ".off", dir); }
        }

        [Fact]
        public void StatusAndSafetyRules()
        {
            // Status codes 2, 3, 4 and 6 count as safe; 0, 1, 5, 102 and 107 do not.
            foreach (int safe in new[] { 2, 3, 4, 6 }) Assert.True(Defender.StatusIsSafe(safe));
            foreach (int bad in new[] { 0, 1, 5, 102, 107 }) Assert.False(Defender.StatusIsSafe(bad));
            // 3 is safe yet not a user choice, so the two predicates differ.
            Assert.False(Defender.StatusIsUserChoice(3));
            // MinValue passes through unchanged instead of gaining 90 days.
            Assert.Equal(DateTime.MinValue, Defender.PurgeDate(DateTime.MinValue));
            // Known HRESULTs get a sentence; any other code falls back to the generic text
            // followed by the code as given.
            Assert.StartsWith("не удаётся найти сервер", Defender.ExplainHr("0x8024402C"));
            Assert.Equal("ошибка 0x12345678", Defender.ExplainHr("0x12345678"));
        }

        [Fact]
        public void QuoteArgFollowsWindowsRules()
        {
            // Text without spaces stays bare, empty becomes two quotes, inner quotes get a
            // backslash, and a trailing backslash is doubled before the closing quote, as in the
            // My Files case.
            Assert.Equal("abc", Defender.QuoteArg("abc"));
            Assert.Equal("\"\"", Defender.QuoteArg(""));
            Assert.Equal("\"C:\\My Files\\\\\"", Defender.QuoteArg("C:\\My Files\\"));
            Assert.Equal("\"a \\\"b\\\"\"", Defender.QuoteArg("a \"b\""));
        }

        [Fact]
        public void ExclReasonFlagsBroadAndTemporaryPaths()
        {
            // Flagged: a drive root, a Temp folder, a path under Downloads, the exe extension and
            // a script host; not flagged: iso, a games folder, the temp-kind entry, and a path
            // listed in the second argument, matched regardless of case and trailing backslash.
            Assert.NotNull(Guard.ExclReason(new Excl { Kind = "path", Value = "C:\\" }, null));
            Assert.NotNull(Guard.ExclReason(new Excl { Kind = "path", Value = "C:\\Users\\me\\AppData\\Local\\Temp\\x" }, null));
            Assert.NotNull(Guard.ExclReason(new Excl { Kind = "path", Value = "D:\\Downloads\\crack" }, null));
            Assert.NotNull(Guard.ExclReason(new Excl { Kind = "ext", Value = "exe" }, null));
            Assert.NotNull(Guard.ExclReason(new Excl { Kind = "proc", Value = "powershell.exe" }, null));
            Assert.Null(Guard.ExclReason(new Excl { Kind = "ext", Value = "iso" }, null));
            Assert.Null(Guard.ExclReason(new Excl { Kind = "path", Value = "D:\\Games\\Steam" }, null));
            Assert.Null(Guard.ExclReason(new Excl { Kind = "temp", Value = "C:\\Temp\\a.exe" }, null));
            Assert.Null(Guard.ExclReason(new Excl { Kind = "path", Value = "C:\\Temp\\setup" }, new[] { "c:\\temp\\setup\\" }));
        }

        [Fact]
        public void DecisionWindowClosedKeepsTheFileAndAPathWithQuestionMarkIsOnlyRestored()
        {
            string file = Scan(Machine.InfectedFolder("decide"));
            Machine.WithForm(delegate(MainForm f)
            {
                // Decision.None means the window closed without a choice: the form goes back home
                // and the file stays quarantined.
                Machine.Call(f, "RunDecision", Decision.None, "Virus:DOS/EICAR_Test_File", null, file);
                Assert.Equal("home", Machine.Get<string>(f, "current"));
                Assert.False(File.Exists(file));
                Label msg = Machine.Get<Label>(f, "qMsg");
                // A trailing ? on the path is handled as a plain restore; the message names the
                // threat once done and the file is back.
                Machine.Call(f, "RunDecision", Decision.RestoreExclude, "Virus:DOS/EICAR_Test_File", null, file + "?");
                // The failure text adds the quarantine list count to help diagnose a timeout.
                Assert.True(Machine.Pump(delegate { return msg.Text.StartsWith("Восстановлено"); }), msg.Text + "/" + Machine.Get<ListView>(f, "qList").Items.Count);
                Assert.Equal("Восстановлено: Virus:DOS/EICAR_Test_File", msg.Text);
                Assert.True(File.Exists(file));
            });
        }
    }
}
