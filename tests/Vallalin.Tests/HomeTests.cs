/*
 * Drives the main form's home, scan, update, pause, install-mode and repair logic through
 * Machine's reflection helpers, reading back private fields. Most tests open the form with
 * WithForm, call a private method by name, then Pump until a label, banner or setting shows the
 * asynchronous result. Status tests edit a copy of GetStatus's result and pass it to ApplyStatus,
 * so the banner can be checked without touching the machine. The pause and repair tests change the
 * machine's state and put it back afterwards. The last test builds a raw window message to check
 * which drive letters the arrival handler reads.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Vallalin.Tests
{
    public class HomeTests
    {
        public HomeTests() { Machine.Use(); }

        private static Banner Banner(MainForm f, string name) { return Machine.Get<Banner>(f, name); }

        [Fact]
        public void HomeFollowsTheMachinesState()
        {
            Machine.WithForm(delegate(MainForm f)
            {
                Machine.Call(f, "ApplyStatus", Defender.GetStatus());
                Assert.Equal(0, Banner(f, "homeBanner").State);
                DefStatus s = Defender.GetStatus();
                // Signatures five days old drop the banner to state 1 while everything else stays
                // healthy.
                s.SigAgeDays = 5;
                Machine.Call(f, "ApplyStatus", s);
                Assert.Equal(1, Banner(f, "homeBanner").State);
                // Real-time off on top of that gives state 2 and shows the fix button.
                s.RealTime = false;
                Machine.Call(f, "ApplyStatus", s);
                Assert.Equal(2, Banner(f, "homeBanner").State);
                Assert.True(Machine.Get<FlatButton>(f, "homeFix").Visible);
                // A named other antivirus brings the state back to 0 and hides the fix button
                // despite both faults.
                s.OtherAv = "Kaspersky";
                Machine.Call(f, "ApplyStatus", s);
                Assert.Equal(0, Banner(f, "homeBanner").State);
                Assert.False(Machine.Get<FlatButton>(f, "homeFix").Visible);
            });
        }

        [Fact]
        public void ScansFindEicarReportCleanAndQueue()
        {
            string bad = Machine.InfectedFolder("scan-bad");
            string good = Path.Combine(Machine.Root, "scan-good");
            Directory.CreateDirectory(good);
            File.WriteAllText(Path.Combine(good, "a.txt"), "ok");
            Machine.WithForm(delegate(MainForm f)
            {
                Banner result = Banner(f, "scanResult");
                Machine.Call(f, "ShowPage", "scan");
                // Type 3 on the infected folder ends with a state-1 banner and one row in
                // scanList.
                Machine.Call(f, "StartScan", 3, bad);
                Assert.True(Machine.Pump(delegate { return result.Visible; }));
                Assert.Equal(1, result.State);
                Assert.Equal(1, Machine.Get<ListView>(f, "scanList").Items.Count);
                // Starting the same scan twice in a row leaves exactly one request in pending.
                Machine.Call(f, "StartScan", 3, good);
                Machine.Call(f, "StartScan", 3, good);
                Assert.Single(Machine.Get<System.Collections.IEnumerable>(f, "pending"));
                // Waiting for scanJob to become null as well means the queued scan has also run;
                // the clean folder gives state 0.
                Assert.True(Machine.Pump(delegate { return result.Visible && Machine.Get<MpJob>(f, "scanJob") == null; }));
                Assert.Equal(0, result.State);
                Assert.Null(Machine.Get<MpJob>(f, "scanJob"));
            });
            // The test file is gone from the infected folder after the form closes.
            Assert.False(File.Exists(Path.Combine(bad, "eicar.com")));
        }

        [Fact]
        public void SignatureUpdateSucceedsAndFailsOffline()
        {
            Machine.WithForm(delegate(MainForm f)
            {
                Label msg = Machine.Get<Label>(f, "updMsg");
                Machine.Call(f, "ApplyStatus", Defender.GetStatus());
                Machine.Call(f, "StartUpdate");
                // StartUpdate reports success in updMsg along with the new version.
                Assert.True(Machine.Pump(delegate { return msg.Text.StartsWith("Готово"); }), msg.Text);
                Assert.Contains("обновлены до версии", msg.Text);
                // An offline file under Machine.Root makes the update fail; the message carries
                // the HRESULT in lower-case hex, and finally deletes the file for later tests.
                File.WriteAllText(Path.Combine(Machine.Root, "offline"), "");
                try
                {
                    Machine.Call(f, "StartUpdate");
                    Assert.True(Machine.Pump(delegate { return msg.Text.StartsWith("Не удалось"); }), msg.Text);
                    Assert.Contains("не удаётся найти сервер обновлений (0x8024402c)", msg.Text);
                }
                finally { File.Delete(Path.Combine(Machine.Root, "offline")); }
            });
        }

        [Fact]
        public void PauseAndInstallModeCountTheTimeLeft()
        {
            Machine.WithForm(delegate(MainForm f)
            {
                Settings cfg = Machine.Get<Settings>(f, "cfg");
                // PauseActive and InstallModeActive return their remaining-time text through an
                // out parameter, which reflection writes back into a[1] and b[0].
                object[] a = { false, null };
                // 9.5 minutes ahead, minus the elapsed milliseconds, shows as 10, so remaining
                // time rounds up to whole minutes.
                cfg.Set("PauseUntil", DateTime.Now.AddMinutes(9.5).ToString("o"));
                Assert.True((bool)Machine.Call(f, "PauseActive", a));
                Assert.Equal("осталось 10 мин", a[1]);
                // With true as the first argument the pause reads inactive even though PauseUntil
                // is still ahead.
                Assert.False((bool)Machine.Call(f, "PauseActive", true, null));
                // A time in the past counts as inactive, and an empty string clears the pause.
                cfg.Set("PauseUntil", DateTime.Now.AddMinutes(-1).ToString("o"));
                Assert.False((bool)Machine.Call(f, "PauseActive", a));
                cfg.Set("PauseUntil", "");
                object[] b = { null };
                // 14 minutes ahead leaves slightly less than 14, which rounds up to 14 again.
                cfg.Set("InstallModeUntil", DateTime.Now.AddMinutes(14).ToString("o"));
                Assert.True((bool)Machine.Call(f, "InstallModeActive", b));
                Assert.Equal("Осталось 14 мин", b[0]);
                cfg.Set("InstallModeUntil", "");
                Assert.False((bool)Machine.Call(f, "InstallModeActive", b));
            });
        }

        [Fact]
        public void PauseShowsOnTheHomePageWhileTheStatusCatchesUp()
        {
            // Tamper protection reads false in the machine's WMI data for this test and is set
            // back to true at its end.
            Machine.SetWmi("root_Microsoft_Windows_Defender", "MSFT_MpComputerStatus", "IsTamperProtected", "false");
            Machine.WithForm(delegate(MainForm f)
            {
                Banner home = Banner(f, "homeBanner");
                Func<string> title = delegate { return Machine.Get<string>(home, "title"); };
                // DoPause takes the minutes as text and its prompt is answered yes; the title then
                // shows the user pause and Defender reports real-time off.
                Machine.AnswerYes(delegate { Machine.Call(f, "DoPause", "10"); });
                Assert.True(Machine.Pump(delegate { return title() == "Защита приостановлена вами"; }), title());
                Assert.False(Defender.GetStatus().RealTime);
                // Off on purpose: it does not count towards opening Windows Security.
                Assert.Equal(0, Machine.Get<int>(f, "failStreak"));
                // A status read a moment before Defender took the pause on keeps the pause.
                DefStatus late = Defender.GetStatus();
                late.RealTime = true;
                Machine.Call(f, "ApplyStatus", late);
                Assert.Equal("Защита приостановлена вами", title());
                // DoResume ends the pause, and the banner returns to state 0 once protection is
                // back.
                Machine.Call(f, "DoResume");
                Assert.True(Machine.Pump(delegate { return home.State == 0; }), title());
            });
            Machine.SetWmi("root_Microsoft_Windows_Defender", "MSFT_MpComputerStatus", "IsTamperProtected", "true");
        }

        [Fact]
        public void InstallModeExcludesTheTempFoldersUntilStopped()
        {
            Machine.WithForm(delegate(MainForm f)
            {
                Settings cfg = Machine.Get<Settings>(f, "cfg");
                // The trailing slash is trimmed so the value matches the exclusion read back.
                string tmp = Path.GetTempPath().TrimEnd('/');
                // Takes a flag, the folders to exclude and a callback; the callback stores the
                // paths and a 15-minute end time, which the Pump below waits for.
                Machine.Call(f, "RunInstallMode", true, new System.Collections.Generic.List<string> { tmp },
                    (Action)delegate { cfg.Set("InstallModePaths", tmp); cfg.Set("InstallModeUntil", DateTime.Now.AddMinutes(15).ToString("o")); });
                Assert.True(Machine.Pump(delegate { return cfg.Get("InstallModePaths", "") != ""; }));
                Assert.Contains(Defender.ReadExclusions(), delegate(Excl e) { return e.Value == tmp; });
                // Clears InstallModePaths and removes the exclusion, checked by the Pump and the
                // read-back.
                Machine.Call(f, "StopInstallMode", true);
                Assert.True(Machine.Pump(delegate { return cfg.Get("InstallModePaths", "") == ""; }));
                Assert.DoesNotContain(Defender.ReadExclusions(), delegate(Excl e) { return e.Value == tmp; });
            });
        }

        [Fact]
        public void RepairRemovesAPolicyThatTurnsDefenderOff()
        {
            // Start is written only where absent, leaving existing service settings alone.
            foreach (string svc in new[] { "WinDefend", "WdNisSvc", "wscsvc", "SecurityHealthService" })
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + svc))
                    if (k.GetValue("Start") == null) k.SetValue("Start", 2, RegistryValueKind.DWord);
            // A policy value of 1 that turns Defender off; Diagnose must then want the auto repair
            // and rate the worst finding Error.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows Defender"))
                k.SetValue("DisableAntiSpyware", 1, RegistryValueKind.DWord);
            HealthReport r = Repair.Diagnose(Defender.GetStatus(), false);
            Assert.True(r.Need("auto"));
            Assert.Equal(HealthLevel.Error, r.Worst);
            string o, err;
            // def-repair through the admin helper removes this one policy value, reports a count
            // of 1, and the diagnosis returns to OK.
            Assert.True(Defender.RunAdmin(out o, out err, "def-repair", ""));
            Assert.Contains("OK|Убраны запреты в политиках: 1", o);
            Assert.Equal(HealthLevel.OK, Repair.Diagnose(Defender.GetStatus(), false).Worst);
            // Another antivirus whose name only holds the word «Defender» is still another antivirus.
            string av = Path.Combine(Machine.Root, "WMI", "root_SecurityCenter2", "AntiVirusProduct.json");
            string seed = File.ReadAllText(av);
            // The seed is a JSON array: trimmed, its closing bracket dropped, one product appended
            // and the bracket restored; finally writes the seed back.
            File.WriteAllText(av, seed.Trim().TrimEnd(']') + ",{\"displayName\":\"Bitdefender Antivirus\",\"productState\":266240,\"pathToSignedProductExe\":\"C:\\\\Program Files\\\\Bitdefender\\\\bdav.exe\"}]");
            try { Assert.Equal("Bitdefender Antivirus", Repair.Diagnose(Defender.GetStatus(), false).OtherAv); }
            finally { File.WriteAllText(av, seed); }
        }

        [Fact]
        public void UsbArrivalMessageNamesTheDrives()
        {
            // A hand-built message whose LParam points at this block, with four 32-bit fields
            // written at offsets 0 to 12.
            IntPtr p = Marshal.AllocHGlobal(20);
            try
            {
                Marshal.WriteInt32(p, 0, 18);
                Marshal.WriteInt32(p, 4, 2);
                Marshal.WriteInt32(p, 8, 0);
                // The mask has bits 4 and 5 set; bit n maps to the letter n places after A, so 4
                // gives E and 5 gives F.
                Marshal.WriteInt32(p, 12, (1 << 4) | (1 << 5));
                Message m = Message.Create(IntPtr.Zero, 537, (IntPtr)32768, p);
                // ArrivedVolumes is static, so it is called on the type with no form instance.
                Assert.Equal(new[] { 'E', 'F' }, Machine.Call(typeof(MainForm), "ArrivedVolumes", m));
                // With the field at offset 4 set to 5 instead of 2, ArrivedVolumes returns no
                // letters.
                Marshal.WriteInt32(p, 4, 5);
                Assert.Empty((System.Collections.Generic.List<char>)Machine.Call(typeof(MainForm), "ArrivedVolumes", m));
            }
            finally { Marshal.FreeHGlobal(p); }
        }
    }
}
