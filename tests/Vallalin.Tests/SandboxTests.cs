/*
 * Tests the sandbox integration: fetching and checking the latest sandbox release, running
 * programs inside the box and listing what got installed there, starting a chosen box program from
 * the main form, switching auto-sandboxed downloads through the elevated helper, and the settings
 * row with its border colour. xUnit makes a new class instance for every test, so the
 * constructor's Machine.Use call runs before each one. Tests that need the sandbox call
 * Machine.InstallSandboxie first. Tests that start boxed programs finish with Sandbox.Clear, so
 * their sleeping processes do not outlive the test.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Vallalin.Tests
{
    public class SandboxTests
    {
        public SandboxTests() { Machine.Use(); }

        [Fact]
        public void WithoutTheSandboxTheReleaseDownloadsAndStopsAtTheSignature()
        {
            // The release file is placed where Latest looks for it. The version is read from the
            // file name, and the expected hash has 64 characters, which is SHA-256 as hex.
            File.WriteAllText(Path.Combine(Machine.Root, "web", "sandboxie", "Sandboxie-Plus-x64-v1.15.0.exe"), "installer");
            string err;
            SbieRelease r = Sandbox.Latest(out err);
            Assert.Null(err);
            Assert.Equal("1.15.0", r.Version);
            Assert.Equal(64, r.Sha256.Length);
            // With the real hash the download gets past the hash check and stops at the signature
            // check, because the fake installer is unsigned. Null tells the caller that nothing
            // may be installed.
            Assert.Null(Sandbox.Download(r, null, out err));
            Assert.Equal("У файла нет действительной цифровой подписи — не устанавливаю", err);
            // A hash the file cannot have makes Download fail with the mismatch message instead of
            // the signature message. This shows that the hash is compared before the signature is
            // checked.
            r.Sha256 = new string('0', 64);
            Assert.Null(Sandbox.Download(r, null, out err));
            Assert.StartsWith("Скачанный файл не совпал", err);
        }

        [Fact]
        public void ProgramsRunMarkedAndClearingStopsThemAndEmptiesTheBox()
        {
            Machine.InstallSandboxie();
            Assert.True(Sandbox.Installed);
            Assert.Equal("1.14.6", Sandbox.InstalledVersion);
            string app = Path.Combine(Machine.Root, "app.sh");
            File.WriteAllText(app, "sleep 30\n");
            Sandbox.RunSandboxed(app);
            // Polls for up to 5 seconds (50 × 100 ms) until the sandboxed process shows up,
            // because RunSandboxed returns before the program is counted.
            for (int i = 0; i < 50 && Sandbox.SandboxedIds(true).Count == 0; i++) Thread.Sleep(100);
            Assert.NotEmpty(Sandbox.SandboxedIds(true));
            // The test process itself runs outside the box, so it must not be reported as
            // sandboxed.
            Assert.False(Sandbox.IsSandboxedPid(System.Diagnostics.Process.GetCurrentProcess().Id));
            // Programs in the box are listed by the path they have inside it; only the one that also
            // exists outside the box (here a folder named "C:\Program Files\Both") is marked so.
            foreach (string n in new[] { "Tool", "Both" })
            {
                // Files under the box root's drive\C folder appear to the program as C:\ paths.
                // Each fake program gets a lowercase exe name, which later becomes its display
                // name.
                string prog = Path.Combine(Sandbox.BoxRoot, "drive", "C", "Program Files", n);
                Directory.CreateDirectory(prog);
                File.WriteAllText(Path.Combine(prog, n.ToLowerInvariant() + ".exe"), "MZ");
            }
            Directory.CreateDirectory(Path.Combine(Machine.Root, @"C:\Program Files\Both"));
            System.Collections.Generic.List<SbieItem> items = Sandbox.InstalledInBox();
            // Items come back ordered by virtual path, so Both comes before Tool.
            Assert.Equal(new[] { @"C:\Program Files\Both\both.exe", @"C:\Program Files\Tool\tool.exe" }, items.ConvertAll(delegate(SbieItem it) { return it.VirtualPath; }));
            Assert.Equal(new[] { "both (есть и в системе)", "tool" }, items.ConvertAll(delegate(SbieItem it) { return it.Name; }));
            // Clear must both stop the sleeping program and delete the box contents, and both are
            // checked.
            Sandbox.Clear();
            Assert.Empty(Sandbox.SandboxedIds(true));
            Assert.False(Sandbox.HasContent);
        }

        [Fact]
        public void TheSelectedProgramStartsInTheBox()
        {
            Machine.InstallSandboxie();
            string prog = Path.Combine(Sandbox.BoxRoot, "drive", "C", "Program Files", "Run");
            Directory.CreateDirectory(prog);
            string ran = Path.Combine(Machine.Root, "ran.txt");
            // The fake program is a shell script that records its LD_PRELOAD value, then keeps
            // running, so the test can see how it was started.
            File.WriteAllText(Path.Combine(prog, "run.exe"), "#!/bin/sh\necho \"$LD_PRELOAD\" > '" + ran + "'\nexec sleep 30\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(prog, "run.exe") + "\"").WaitForExit();
            Machine.WithForm(delegate(MainForm f)
            {
                Machine.Call(f, "ShowPage", "sbx");
                ListView list = Machine.Get<ListView>(f, "sbxList");
                // The box holds only this one program, so the first list item is the one to run.
                list.Items[0].Selected = true;
                Machine.Call(f, "RunSelectedSbx");
                Label msg = Machine.Get<Label>(f, "sbxMsg");
                // Waits for the form to report the start. The current message text is passed along
                // so a failure shows what the form said.
                Assert.True(Machine.Pump(delegate { return msg.Text.StartsWith("Запущено в песочнице"); }), msg.Text);
            });
            // The recorded preload path ends in the sandbox DLL, which shows the program was
            // really started through the box and not directly.
            Assert.EndsWith("SbieDll.dll", File.ReadAllText(ran).Trim());
            Sandbox.Clear();
        }

        [Fact]
        public void DownloadsIntoTheSandboxSwitchesInSandboxieIni()
        {
            Machine.InstallSandboxie();
            string o, err;
            // The elevated helper's sbie-motw verb turns the option on and off. After each call
            // the value is read back through Sandbox.AutoSandboxDownloads.
            Assert.True(Defender.RunAdmin(out o, out err, "sbie-motw", "on"), err);
            Assert.True(Sandbox.AutoSandboxDownloads);
            Assert.True(Defender.RunAdmin(out o, out err, "sbie-motw", "off"), err);
            Assert.False(Sandbox.AutoSandboxDownloads);
        }

        [Fact]
        public void SettingsRowOffersTheNewerReleaseAndTheBorderColourIsKept()
        {
            Machine.InstallSandboxie();
            Machine.WithForm(delegate(MainForm f)
            {
                // The installed version is 1.14.6, so a newer release turns the row button into an
                // update offer. The same version leaves it as "Open".
                Machine.Call(f, "ShowSbieRow", new SbieRelease { Version = "1.15.0" });
                Assert.Equal("Обновить до 1.15.0", Machine.Get<FlatButton>(f, "sbxRowBtn").Text);
                Machine.Call(f, "ShowSbieRow", new SbieRelease { Version = "1.14.6" });
                Assert.Equal("Открыть", Machine.Get<FlatButton>(f, "sbxRowBtn").Text);
                Machine.Call(f, "SetSandboxBorderColor", System.Drawing.Color.FromArgb(0xDC, 0x32, 0x32));
            });
            // A new Settings instance reads the stored value, so the colour was written out, as
            // uppercase #RRGGBB hex.
            Assert.Equal("#DC3232", new Settings().Get("SbxBorderColor", ""));
        }
    }
}
