/*
 * Tests how the app starts and maintains itself: a second launch passes its request to the one
 * already running, self-update checks a version file and the hash of the download, install and
 * uninstall are done through the elevated helper, and the what's-new window only lists newer
 * versions. The update test serves a copy of the built exe with a version.json that points at it,
 * so the download and hash check can run against a real file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Vallalin.Tests
{
    public class StartModeTests
    {
        public StartModeTests() { Machine.Use(); }

        [Fact]
        public void ASecondStartHandsItsRequestToTheRunningOne()
        {
            // With no listener running, TrySend reports failure, so the caller knows it is the
            // first instance.
            Assert.False(Ipc.TrySend(""));
            string got = null;
            Ipc.Listen(delegate(string m) { got = m; });
            // The request is sent as a single "SCAN|path" string, and a space inside the path must
            // arrive intact.
            Assert.True(Ipc.TrySend("SCAN|/tmp/x y"));
            // The listener's callback runs in the background, so this waits up to 2 seconds (100 ×
            // 20 ms) for the message.
            for (int i = 0; i < 100 && got == null; i++) Thread.Sleep(20);
            Assert.Equal("SCAN|/tmp/x y", got);
        }

        private static string Sha(string file)
        {
            // Gives lowercase hex with no dashes, the same form used in version.json, so the two
            // can be compared.
            using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void SelfUpdateDownloadsAndChecksTheHash()
        {
            string dir = Path.Combine(Machine.Root, "web", "update");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Vallalin.exe");
            File.Copy(exe, Path.Combine(dir, "Vallalin.exe"), true);
            // The url uses a {base} prefix instead of a full address, yet Download still fetches
            // the served copy.
            File.WriteAllText(Path.Combine(dir, "version.json"), "{\"version\":\"1.0.2\",\"url\":\"{base}Vallalin.exe\",\"sha256\":\"" + Sha(exe) + "\",\"notes\":\"исправления\"}");
            string err;
            UpdateInfo u = Updater.Check(out err);
            Assert.Null(err);
            Assert.Equal("1.0.2", u.Version);
            string file = Updater.Download(u, null, out err);
            Assert.Equal(Sha(exe), Sha(file));
            u.Sha256 = new string('0', 64);
            // On a hash mismatch Download returns null and gives a reason.
            Assert.Null(Updater.Download(u, null, out err));
            Assert.StartsWith("Скачанный файл не совпал", err);
            File.WriteAllText(Path.Combine(dir, "version.json"), "{\"version\":\"1.0.1\",\"url\":\"{base}Vallalin.exe\",\"sha256\":\"" + Sha(exe) + "\"}");
            // A version that is not newer makes Check return null with no error: there is simply
            // no update.
            Assert.Null(Updater.Check(out err));
            Assert.Null(err);
        }

        [Fact]
        public void InstallCopiesAndRegistersThenUninstallRemovesIt()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Vallalin.exe");
            string o, err;
            // Here the install stops where Windows' Task Scheduler is needed.
            Assert.False(Defender.RunAdmin(out o, out err, "install", exe, Installer.CurrentUser, ""));
            Assert.NotNull(err);
            Assert.True(File.Exists(Installer.InstalledExe));
            Assert.True(File.Exists(Installer.UninstallExe));
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Vallalin"))
                Assert.Equal("\"" + Installer.UninstallExe + "\"", k.GetValue("UninstallString"));
            // Uninstall must remove the whole install folder and the Uninstall key, so nothing
            // from the failed install is left behind.
            Assert.True(Defender.RunAdmin(out o, out err, "uninstall", Installer.CurrentUser, "0"), err);
            Assert.False(Directory.Exists(Installer.InstallDir));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Vallalin"));
        }

        [Fact]
        public void WhatsNewHasOnlyNewerVersions()
        {
            // HasNews is true only for versions older than the running one. 1.0.1 and 2.0 get
            // nothing.
            Assert.True(WhatsNewForm.HasNews("0.29.2"));
            Assert.False(WhatsNewForm.HasNews("1.0.1"));
            Assert.False(WhatsNewForm.HasNews("2.0"));
        }
    }
}
