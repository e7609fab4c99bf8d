using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Vallalin
{
    // Установка в Program Files, запись для удаления программы, папка «Дозор» в меню «Пуск»
    // и задача планировщика, которая следит, чтобы программа была запущена.
    internal static class Installer
    {
        public const string WatchdogTask = "Vallalin_Watchdog";
        private const string UninstallKey =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Vallalin";

        public static string InstallDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Vallalin"); }
        }
        public static string InstalledExe { get { return Path.Combine(InstallDir, "Vallalin.exe"); } }
        public static string UninstallExe { get { return Path.Combine(InstallDir, "uninstall.exe"); } }

        // Прежний ярлык лежал прямо в меню «Пуск»; теперь там папка с ярлыками.
        private static string OldStartMenuLink
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Дозор.lnk"); }
        }
        private static string StartMenuDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Дозор"); }
        }

        public static bool IsUninstallerName(string exePath)
        {
            // Only the file name is compared, case-insensitively; the folder is not checked.
            return string.Equals(Path.GetFileName(exePath), "uninstall.exe", StringComparison.OrdinalIgnoreCase);
        }

        public static void RelaunchUninstallerFromTemp()
        {
            // The uninstaller runs from a temp copy so the files in the install folder are not
            // held by the running process. The "vallalin-uninstall-" prefix must stay in step with
            // the check in AdminUninstall.
            string temp = Path.Combine(Path.GetTempPath(), "vallalin-uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
            File.Copy(System.Windows.Forms.Application.ExecutablePath, temp, true);
            Process.Start(new ProcessStartInfo(temp, "--uninstall") { UseShellExecute = true });
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string from, string to, int flags);

        // Занятый сейчас файл удаляется при следующей перезагрузке.
        public static void DeleteOnReboot(string path)
        {
            // 0x4 is MOVEFILE_DELAY_UNTIL_REBOOT; a null target means delete rather than move.
            // Queuing this needs administrator rights; failures are ignored.
            try { MoveFileEx(path, null, 0x4); } catch { }
        }

        // Каталог стирается в несколько попыток: файлы могут быть ещё заняты другими процессами.
        private static void DeleteFolderPatiently(string dir)
        {
            // Up to 30 tries 500 ms apart, about 15 seconds, before falling back to deleting file
            // by file.
            for (int tries = 0; tries < 30 && Directory.Exists(dir); tries++)
            {
                try { Directory.Delete(dir, true); break; }
                catch { Thread.Sleep(500); }
            }
            // Что не удалилось — по одному файлу, а занятое откладывается до перезагрузки.
            if (!Directory.Exists(dir)) return;
            try
            {
                // Files are handled before folders because a folder queued for deletion at reboot
                // stays if anything is still inside it.
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try { File.Delete(file); }
                    catch { DeleteOnReboot(file); }
                }
                List<string> subs = new List<string>(Directory.GetDirectories(dir, "*", SearchOption.AllDirectories));
                // Longest paths first, so the reboot-time deletions remove inner folders before
                // their parents; a folder is removed only once it is empty. For example,
                // "Vallalin\a\b" comes before "Vallalin\a".
                subs.Sort(delegate(string a, string b) { return b.Length.CompareTo(a.Length); });
                foreach (string sub in subs) DeleteOnReboot(sub);
                DeleteOnReboot(dir);
            }
            catch { }
        }

        public static string CurrentUser
        {
            get { return Environment.UserDomainName + "\\" + Environment.UserName; }
        }

        public static bool RunningInstalled
        {
            get
            {
                // Trailing backslashes are trimmed so "C:\X\" and "C:\X" compare equal. Both sides
                // are full paths: InstallDir is relative where Program Files is unknown (Mono).
                string dir = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath).TrimEnd('\\');
                return string.Equals(dir, Path.GetFullPath(InstallDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
        }

        public static bool InstalledExists { get { return File.Exists(InstalledExe); } }

        public static bool SameAsInstalled()
        {
            // Files are compared by content. Any read error counts as a difference, so the caller
            // treats this copy as not installed.
            try { return InstalledExists && Hash(System.Windows.Forms.Application.ExecutablePath) == Hash(InstalledExe); }
            catch { return false; }
        }

        private static string Hash(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(fs));
        }

        public static void StartInstalled(string args)
        {
            try { Process.Start(new ProcessStartInfo(InstalledExe, args ?? "") { UseShellExecute = true }); }
            catch { }
        }

        // Установленная копия получает номер текущего процесса, чтобы дождаться его завершения.
        public static void StartInstalledLater()
        {
            StartInstalled("--after " + Process.GetCurrentProcess().Id);
        }

        public static void StopRunning()
        {
            int me = Process.GetCurrentProcess().Id;
            bool has = false;
            // Matching is by process name, so uninstall.exe and the temp "vallalin-uninstall-" copies
            // are never counted here.
            foreach (Process p in Process.GetProcessesByName("Vallalin"))
                if (p.Id != me) has = true;
            // When nothing else is running, no EXIT message is sent.
            if (!has) return;
            Ipc.Send("EXIT");
            Stopwatch sw = Stopwatch.StartNew();
            // Other copies get up to 10 seconds to exit on their own, checked every 300 ms. After
            // that the rest are killed, with up to 3 seconds for each.
            while (sw.Elapsed.TotalSeconds < 10)
            {
                has = false;
                foreach (Process p in Process.GetProcessesByName("Vallalin"))
                    if (p.Id != me) has = true;
                if (!has) return;
                Thread.Sleep(300);
            }
            foreach (Process p in Process.GetProcessesByName("Vallalin"))
            {
                if (p.Id == me) continue;
                try { p.Kill(); p.WaitForExit(3000); }
                catch { }
            }
        }

        // Сама установка идёт во временном процессе с правами администратора.
        public static bool Install(out string error, string sbieInstaller = null)
        {
            // Running copies are stopped first so Vallalin.exe in the install folder is not locked
            // when it is overwritten.
            StopRunning();
            string redir;
            return Defender.RunAdmin(out redir, out error, "install",
                System.Windows.Forms.Application.ExecutablePath, CurrentUser, sbieInstaller ?? "");
        }

        // Установщик песочницы берётся рядом с программой, иначе скачивается.
        // Возвращает путь к установщику или null, если взять его не удалось.
        public static string GetSandboxInstaller(System.Windows.Forms.IWin32Window owner, out string error)
        {
            error = null;
            string local = Sandbox.LocalInstaller(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath));
            if (local != null) return local;
            string file = null, err = null;
            using (BusyForm bf = new BusyForm("Скачиваю песочницу", "Официальный установщик Sandboxie-Plus с GitHub, около 24 МБ."))
            {
                bf.Work = delegate(Action<string, int> report)
                {
                    SbieRelease rel = Sandbox.Latest(out err);
                    if (rel == null) return;
                    report.Invoke("Скачиваю Sandboxie-Plus " + rel.Version + "…", 0);
                    file = Sandbox.Download(rel, delegate(int p) { report.Invoke("Скачиваю Sandboxie-Plus " + rel.Version + "… " + p + "%", p); }, out err);
                    if (file != null) report.Invoke("Проверяю подпись и отпечаток…", 100);
                };
                bf.ShowDialog(owner);
            }
            // err and file are set inside the work delegate; file stays null if finding or
            // downloading the release failed.
            error = err;
            return file;
        }

        public static void Uninstall()
        {
            if (System.Windows.Forms.MessageBox.Show(
                    "Удалить Дозор с компьютера?\n\n" +
                    "Стандартные значок и уведомления защиты Windows снова станут видны, пункт в меню файлов и автозапуск будут убраны, " +
                    "настройки сети вернутся к прежним (если включали блокировку рекламы). Защита компьютера продолжит работать.\n\n" +
                    "Windows попросит права администратора.",
                    "Удаление Дозора", System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button2)
                != System.Windows.Forms.DialogResult.Yes) return;
            // Если песочница установлена — спросить, удалять ли её вместе с Дозором.
            bool delSandbox = Sandbox.Installed && System.Windows.Forms.MessageBox.Show(
                    "Удалить и песочницу Sandboxie-Plus вместе со всем, что в ней установлено?\n\n" +
                    "«Нет» — песочница останется на компьютере как отдельная программа.",
                    "Удаление Дозора", System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes;
            StopRunning();
            string redir, err;
            // The sandbox choice is passed as the text "1" or "0".
            if (!Defender.RunAdmin(out redir, out err, "uninstall", CurrentUser, delSandbox ? "1" : "0"))
            {
                System.Windows.Forms.MessageBox.Show("Дозор не удалён: " + err, "Удаление Дозора",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }
            // Автозапуск, пункты меню и настройки убираются — повторно установленный Дозор
            // начинает с чистого состояния.
            try { Integration.AutoStart = false; } catch { }
            try { Integration.ContextMenu = false; } catch { }
            try { Integration.VtMenu = false; } catch { }
            try { Integration.SbMenu = false; } catch { }
            try { Defender.DefenderToastsHidden = false; } catch { }
            // The settings folder goes last; LogError recreates it if it writes again afterwards.
            try { Directory.Delete(Settings.Dir, true); } catch { }
            System.Windows.Forms.MessageBox.Show(
                "Дозор удалён. Защита компьютера продолжает работать, её стандартные значок и уведомления снова видны.",
                "Удаление Дозора", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
        }

        // --- действия внутри процесса с правами администратора ---

        public static void AdminInstall(string src, string user)
        {
            Directory.CreateDirectory(InstallDir);
            Exception last = null;
            // Up to 20 tries 500 ms apart, about 10 seconds, while the old copy releases the file.
            // Only IOException is retried; any other error stops the install at once.
            for (int i = 0; i < 20; i++)
            {
                try { File.Copy(src, InstalledExe, true); last = null; break; }
                catch (IOException ex) { last = ex; Thread.Sleep(500); }
            }
            // Reached only when all 20 attempts failed; last holds the final error.
            if (last != null) throw new Exception("Не удалось скопировать программу: " + last.Message);

            // Копия под именем uninstall.exe — для удаления из «Программы и компоненты».
            try { File.Copy(src, UninstallExe, true); } catch { }
            // Запись в «Программы и компоненты».
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "Дозор");
                key.SetValue("DisplayVersion", MainForm.Version);
                key.SetValue("Publisher", "Дозор");
                key.SetValue("DisplayIcon", "\"" + InstalledExe + "\",0");
                key.SetValue("InstallLocation", InstallDir);
                key.SetValue("UninstallString", "\"" + UninstallExe + "\"");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The value is in kilobytes, rounded up by adding 1. For example, 1,500,000 bytes
                // gives 1464 + 1 = 1465.
                key.SetValue("EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024) + 1, RegistryValueKind.DWord);
            }

            // Папка «Дозор» в меню «Пуск» с двумя ярлыками: программа и её удаление.
            try { File.Delete(OldStartMenuLink); } catch { }
            try
            {
                Directory.CreateDirectory(StartMenuDir);
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic appLink = shell.CreateShortcut(Path.Combine(StartMenuDir, "Дозор.lnk"));
                appLink.TargetPath = InstalledExe;
                appLink.WorkingDirectory = InstallDir;
                appLink.Description = "Дозор — антивирусная защита";
                appLink.IconLocation = InstalledExe + ",0";
                appLink.Save();

                // Ярлык удаления — с красным значком, если его удалось сохранить.
                string uninstallIcon = Path.Combine(InstallDir, "uninstall.ico");
                // If the icon cannot be written, uninstallIcon becomes null and the shortcut falls
                // back to the program's own icon.
                try { Icons.SaveIco(uninstallIcon, Theme.Red, 3); }
                catch { uninstallIcon = null; }
                dynamic uninstallLink = shell.CreateShortcut(Path.Combine(StartMenuDir, "Удалить Дозор.lnk"));
                uninstallLink.TargetPath = UninstallExe;
                uninstallLink.WorkingDirectory = InstallDir;
                uninstallLink.Description = "Удалить Дозор с компьютера";
                uninstallLink.IconLocation = (uninstallIcon ?? InstalledExe) + ",0";
                uninstallLink.Save();
            }
            catch { }

            CreateWatchdog(user);
            // The sandbox is hidden while Vallalin is installed; AdminUninstall makes it visible
            // again unless it is removed.
            if (Sandbox.Installed) { try { Sandbox.AdminHide(); } catch { } }
        }

        public static void AdminUninstall(string user, bool removeSandbox)
        {
            // Песочница либо удаляется, либо снова становится видна как отдельная программа.
            if (removeSandbox)
            {
                try { Sandbox.AdminUninstall(true); } catch { }
            }
            else
            {
                try { Sandbox.AdminUnhide(); } catch { }
            }
            try { Defender.WriteUiPolicies(false); }
            catch { }
            try { AdminOps.ResumeIfPaused(); }
            catch { }
            try { Guard.AdminCfaAllow(false, InstalledExe); }
            catch { }
            // Настройки сети возвращаются к прежним, если блокировка рекламы их меняла.
            try { if (AdBlock.HasBackup) AdBlock.AdminSet(0); }
            catch { }
            // The task must go before the install folder is removed. Otherwise it could start
            // Vallalin.exe again with --ensure while its files are being deleted.
            DeleteTask(WatchdogTask);

            try { File.Delete(OldStartMenuLink); } catch { }
            try { Directory.Delete(StartMenuDir, true); } catch { }
            try { Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false); } catch { }
            try { Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Vallalin"), true); }
            catch { }

            DeleteFolderPatiently(InstallDir);
            // Only the temp copy made by RelaunchUninstallerFromTemp deletes itself at reboot,
            // because a running exe cannot delete itself.
            if (Path.GetFileName(System.Windows.Forms.Application.ExecutablePath)
                    .StartsWith("vallalin-uninstall-", StringComparison.OrdinalIgnoreCase))
                DeleteOnReboot(System.Windows.Forms.Application.ExecutablePath);
        }

        private static void CreateWatchdog(string user)
        {
            dynamic svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
            svc.Connect();
            dynamic folder = svc.GetFolder("\\");
            dynamic task = svc.NewTask(0);
            task.RegistrationInfo.Description = "Дозор: следит, чтобы программа защиты была запущена";
            // PT0S removes the run-time limit, so a long-running --ensure run is not stopped.
            task.Settings.ExecutionTimeLimit = "PT0S";
            task.Settings.MultipleInstances = 0; // TASK_INSTANCES_PARALLEL
            task.Settings.DisallowStartIfOnBatteries = false;
            task.Settings.StopIfGoingOnBatteries = false;
            task.Settings.StartWhenAvailable = true;

            // Запуск по времени через минуту после установки, дальше — каждые пять минут.
            dynamic trig = task.Triggers.Create(1);
            // The boundary carries no time zone, so the scheduler reads it as local time.
            trig.StartBoundary = DateTime.Now.AddMinutes(1).ToString("yyyy-MM-ddTHH:mm:ss");
            trig.Repetition.Interval = "PT5M";
            trig.Enabled = true;

            // И при входе пользователя в систему.
            dynamic boot = task.Triggers.Create(9);
            boot.UserId = user;
            boot.Delay = "PT1M";                   // не всей гурьбой сразу при входе
            boot.Enabled = true;

            // Action type 0 runs a program.
            dynamic act = task.Actions.Create(0);
            act.Path = InstalledExe;
            act.Arguments = "--ensure";

            dynamic pr = task.Principal;
            pr.UserId = user;
            pr.LogonType = 3;      // интерактивный вход: нужен доступ к рабочему столу и к Дозору в системном лотке
            pr.RunLevel = 0;       // без повышения: работает и под ограниченной учётной записью

            // Flag 6 is create-or-update, so reinstalling replaces an existing task of the same
            // name. Logon type 3 is interactive token, which is why no password is passed.
            folder.RegisterTaskDefinition(WatchdogTask, task, 6, user, null, 3, null);
        }

        public static void DeleteTask(string name)
        {
            try
            {
                dynamic svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
                svc.Connect();
                // Errors are ignored, including when the task does not exist, so uninstalling
                // twice does not fail.
                svc.GetFolder("\\").DeleteTask(name, 0);
            }
            catch { }
        }

        public static bool WatchdogExists
        {
            get
            {
                try
                {
                    dynamic svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
                    svc.Connect();
                    // GetTask throws when the task is absent, which gives false here.
                    svc.GetFolder("\\").GetTask(WatchdogTask);
                    return true;
                }
                catch { return false; }
            }
        }

        public static void LogError(Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Settings.Dir);
                File.AppendAllText(Path.Combine(Settings.Dir, "errors.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  v" + MainForm.Version + "\r\n" +
                    ex + "\r\n\r\n", Encoding.UTF8);
            }
            catch { }
        }
    }
}
