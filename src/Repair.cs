using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Vallalin
{
    // Проверка и ремонт встроенной защиты.
    public static class Repair
    {
        private const string NS = @"root\Microsoft\Windows\Defender";
        private const string PolRoot = @"SOFTWARE\Policies\Microsoft\Windows Defender";
        private const string PolRtp = @"SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection";
        private const string Ifeo = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";

        // [ключ, значение] — снять, чтобы Defender заработал
        private static readonly string[][] Policies = new string[][] {
            new string[] { PolRoot, "DisableAntiSpyware" },
            new string[] { PolRoot, "DisableAntiVirus" },
            new string[] { PolRoot, "DisableRoutinelyTakingAction" },
            new string[] { PolRtp, "DisableRealtimeMonitoring" },
            new string[] { PolRtp, "DisableBehaviorMonitoring" },
            new string[] { PolRtp, "DisableOnAccessProtection" },
            new string[] { PolRtp, "DisableIOAVProtection" },
            new string[] { PolRtp, "DisableScanOnRealtimeEnable" }
        };
        // программы защиты, запуск которых проверяем на подмену
        private static readonly string[] GuardExes = new string[] {
            "MsMpEng.exe", "MpCmdRun.exe", "NisSrv.exe", "MpDefenderCoreService.exe",
            "SecHealthUI.exe", "SecurityHealthService.exe", "SecurityHealthSystray.exe", "smartscreen.exe"
        };
        /// <summary>
        /// Each entry pairs a service name with the Start value that AdminRepair writes back when
        /// the service is disabled: 2 for WinDefend and wscsvc, 3 for WdNisSvc and
        /// SecurityHealthService. Diagnose uses only the names.
        /// </summary>
        private static readonly object[][] Services = new object[][] {
            new object[] { "WinDefend", 2 },
            new object[] { "WdNisSvc", 3 },
            new object[] { "wscsvc", 2 },
            new object[] { "SecurityHealthService", 3 }
        };

        // Есть ли рядом другой антивирус — если есть, его отставание это норма Windows
        public static string OtherAntivirus()
        {
            List<string> found = new List<string>();
            try
            {
                // The Security Center WMI namespace lists every registered antivirus. Any failure,
                // including a missing namespace, is swallowed by the outer catch, so the result is
                // then an empty string.
                using (ManagementObjectSearcher q = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName, productState, pathToSignedProductExe FROM AntiVirusProduct"))
                {
                    foreach (ManagementObject p in q.Get())
                    {
                        string nm = Convert.ToString(p["displayName"]) ?? "";
                        string path = Convert.ToString(p["pathToSignedProductExe"]) ?? "";
                        long state = 0;
                        // A missing or non-numeric productState leaves state at 0. Such a product
                        // then fails the bit test below and is skipped.
                        try { state = Convert.ToInt64(p["productState"]); } catch { }
                        p.Dispose();
                        // Defender is filtered both by its path scheme and by its own names, so it
                        // is never listed as "another" antivirus. Another product whose name only
                        // holds the word, such as Bitdefender, still is.
                        if (path.StartsWith("windowsdefender:", StringComparison.OrdinalIgnoreCase)) continue;
                        if (nm.StartsWith("Windows Defender", StringComparison.OrdinalIgnoreCase) || nm.StartsWith("Microsoft Defender", StringComparison.OrdinalIgnoreCase)) continue;
                        // Keeps a product only when bit 12 of productState is set. For example
                        // 397568 (0x61100) gives 0x61 & 1 = 1 and is kept, while 393472 (0x60100)
                        // gives 0x60 & 1 = 0 and is skipped.
                        if (((state >> 12) & 1) != 1) continue;
                        // Duplicate display names are collapsed, and products with no name are
                        // dropped.
                        if (nm != "" && !found.Contains(nm)) found.Add(nm);
                    }
                }
            }
            catch { }
            // Returns the names joined by ", ", or an empty string when none qualify. Diagnose
            // treats the empty string as "no other antivirus".
            return string.Join(", ", found.ToArray());
        }

        // Файлы встроенной защиты лежат на месте?
        private static bool EngineFilesPresent()
        {
            try
            {
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // Checks the classic install folder first. If it is absent, it looks in every
                // versioned subfolder under ProgramData\Microsoft\Windows Defender\Platform, so
                // the engine counts as present in either layout.
                if (File.Exists(Path.Combine(pf, "Windows Defender", "MsMpEng.exe"))) return true;
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft\\Windows Defender\\Platform");
                if (Directory.Exists(dir))
                {
                    foreach (string d in Directory.GetDirectories(dir))
                        if (File.Exists(Path.Combine(d, "MsMpEng.exe"))) return true;
                }
            }
            catch { }
            // Reached when neither location holds the engine, and also when a folder lookup
            // throws.
            return false;
        }

        // Start службы из реестра: 2 — автозапуск, 3 — вручную, 4 — отключена
        private static int ServiceStart(string name)
        {
            try
            {
                // Reads the service's registry key directly, which works even when the service is
                // stopped.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + name))
                {
                    // -1 means the service key does not exist. Diagnose reads this as the service
                    // being removed, and AdminRepair skips starting it.
                    if (k == null) return -1;
                    object v = k.GetValue("Start");
                    // A Start value that is not a DWORD, or a read that throws, is reported as 3
                    // (manual). An unreadable service is therefore never mistaken for a disabled
                    // one (4).
                    return v is int ? (int)v : 3;
                }
            }
            catch { return 3; }
        }
        private static bool ServiceRunning(string name)
        {
            try
            {
                using (ManagementObjectSearcher q = new ManagementObjectSearcher("SELECT State FROM Win32_Service WHERE Name='" + name + "'"))
                {
                    // Only the first matching service is examined; its state decides the result.
                    foreach (ManagementObject o in q.Get())
                    {
                        string st = Convert.ToString(o["State"]);
                        o.Dispose();
                        return st == "Running";
                    }
                }
            }
            catch { }
            // Returns false when no service matches the name or the query throws.
            return false;
        }

        // действующие запреты Defender в политиках
        private static List<string> FoundPolicies()
        {
            List<string> found = new List<string>();
            foreach (string[] pol in Policies)
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(pol[0]))
                    {
                        // Reads one value, with a null result when the key itself is missing.
                        object v = k == null ? null : k.GetValue(pol[1]);
                        // Only a nonzero DWORD counts as an active ban. A value of 0, or a value
                        // of another type, is ignored here, although AdminRepair deletes any value
                        // with the listed name.
                        if (v is int && (int)v != 0) found.Add(pol[1]);
                    }
                }
                catch { }
            }
            return found;
        }

        // подмена запуска: Debugger на чужом exe = его не запустить
        private static List<string> FoundHijacks()
        {
            List<string> hits = new List<string>();
            foreach (string exe in GuardExes)
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Ifeo + "\\" + exe))
                        if (k != null && k.GetValue("Debugger") != null) hits.Add(exe);
                }
                catch { }
            }
            return hits;
        }

        /// <summary>
        /// Appends one check to the report and returns it. The fix key ("deep", "auto" or "manual")
        /// is kept only for levels above HealthLevel.OK, so passing states never carry a repair
        /// action.
        /// </summary>
        private static HealthCheck Add(HealthReport r, string title, int level, string detail, string fix)
        {
            HealthCheck c = new HealthCheck();
            c.Title = title;
            c.Level = level;
            c.Detail = detail;
            c.Fix = level > HealthLevel.OK ? fix : "";
            r.Checks.Add(c);
            return c;
        }

        // Что стоит сделать ИМЕННО этой машине.
        // DISM/SFC (тяжёлая артиллерия) выбирается по ошибкам, а не по умолчанию.
        // s — DefStatus из опроса Defender; pausedByUser — пауза поставлена через «Пауза защиты».
        public static HealthReport Diagnose(DefStatus s, bool pausedByUser)
        {
            HealthReport r = new HealthReport();
            // A DefStatus that already carries OtherAv is reused, which avoids a second Security
            // Center query. A null status, or a null OtherAv, triggers a fresh lookup.
            r.OtherAv = s != null && s.OtherAv != null ? s.OtherAv : OtherAntivirus();
            bool otherAv = r.OtherAv != "";
            if (otherAv) Add(r, "Другой антивирус", HealthLevel.OK, "Компьютер защищает " + r.OtherAv + ". Встроенная защита Windows в это время уступает ему место, чтобы два антивируса не мешали друг другу, — это нормально.", "");

            bool filesOk = EngineFilesPresent();
            Add(r, "Файлы защиты Windows", filesOk ? HealthLevel.OK : HealthLevel.Error, filesOk ? "На месте" : "Удалены — вероятно, программой для «облегчения» Windows. Вернуть их может только восстановление файлов Windows.", "deep");

            // службу отсутствующей программой переустановить нельзя — пугать «отключена» неверно
            int winDefStart = ServiceStart("WinDefend");
            // The running state is only queried when the service key exists.
            bool winDefRunning = winDefStart >= 0 && ServiceRunning("WinDefend");
            // A removed service is repairable only by the "deep" file restore. A disabled one can
            // be switched back ("auto"), and it drops to Warn when another antivirus is active. A
            // stopped service is not flagged when another antivirus is active.
            if (winDefStart < 0)
                Add(r, "Служба защиты", HealthLevel.Error, "Удалена из системы. Вернуть её может только восстановление файлов Windows.", "deep");
            else if (winDefStart == 4)
                Add(r, "Служба защиты", otherAv ? HealthLevel.Warn : HealthLevel.Error, "Отключена — защита не запускается вместе с Windows.", "auto");
            else if (!winDefRunning && !otherAv)
                Add(r, "Служба защиты", HealthLevel.Error, "Не запущена.", "auto");
            else Add(r, "Служба защиты", HealthLevel.OK, winDefRunning ? "Работает" : "Не запущена — пока работает другой антивирус, так бывает", "");

            List<string> off = new List<string>();
            foreach (object[] svc in Services)
            {
                string nm = (string)svc[0];
                // WinDefend is skipped here because the check above already reports it; only the
                // helper services that are disabled (Start 4) are collected.
                if (nm != "WinDefend" && ServiceStart(nm) == 4) off.Add(nm);
            }
            if (off.Count > 0) Add(r, "Вспомогательные службы защиты", HealthLevel.Warn, "Отключены: " + string.Join(", ", off.ToArray()) + ".", "auto");

            List<string> pols = FoundPolicies();
            // Policy bans are Error when Defender has no substitute, and only Warn when another
            // antivirus covers the machine.
            Add(r, "Запреты в политиках Windows", pols.Count == 0 ? HealthLevel.OK : (otherAv ? HealthLevel.Warn : HealthLevel.Error), pols.Count == 0 ? "Нет" : "Защиту выключают настройки политик (" + string.Join(", ", pols.ToArray()) + "). Так делают программы-«твикеры» и некоторые вирусы.", "auto");

            List<string> hijacks = FoundHijacks();
            // Hijacks are always Error, regardless of any other antivirus, since they block the
            // executables themselves.
            Add(r, "Подмена запуска защиты", hijacks.Count == 0 ? HealthLevel.OK : HealthLevel.Error, hijacks.Count == 0 ? "Нет" : "Запуск подменён через реестр (" + string.Join(", ", hijacks.ToArray()) + ") — так защиту блокируют вирусы.", "auto");

            // Live status checks need the engine files, the service key and a status object.
            // Without all three, the problems reported above already explain the state.
            if (filesOk && winDefStart >= 0 && s != null)
            {
                // When another antivirus is active, neither branch runs, so Defender's own
                // settings are not judged at all.
                if (!s.Ok && !otherAv)
                    Add(r, "Связь со службой защиты", HealthLevel.Error, "Служба не отвечает" + (string.IsNullOrEmpty(s.Error) ? "." : ": " + s.Error), "auto");
                else if (s.Ok && !otherAv)
                {
                    // A user pause is reported as Warn with no fix key, instead of as an error to
                    // repair.
                    if (pausedByUser) Add(r, "Постоянная защита", HealthLevel.Warn, "Приостановлена вами — включится сама по таймеру.", "");
                    else Add(r, "Постоянная защита", s.AvEnabled && s.RealTime ? HealthLevel.OK : HealthLevel.Error, s.AvEnabled && s.RealTime ? "Включена" : "Выключена — файлы не проверяются при открытии.", "auto");
                    if (!s.Behavior) Add(r, "Слежение за поведением программ", HealthLevel.Warn, "Выключено", "auto");
                    if (!s.Ioav) Add(r, "Проверка скачанных файлов", HealthLevel.Warn, "Выключена", "auto");
                    // An empty RunningMode is ignored; any value other than "Normal" is an error
                    // here because no other antivirus is present.
                    if (s.RunningMode != "" && s.RunningMode != "Normal")
                        Add(r, "Режим работы защиты", HealthLevel.Error, "Неполный (" + s.RunningMode + "), хотя другого антивируса нет.", "auto");
                    // Signatures that are seven or more days old add a Warn and set r.UpdateBases.
                    if (s.SigAgeDays >= 7) { Add(r, "Базы", HealthLevel.Warn, "Не обновлялись " + s.SigAgeDays + " дн.", "auto"); r.UpdateBases = true; }
                    // Tamper protection has the "manual" fix key because the steps are given only
                    // as text in the detail.
                    Add(r, "Защита от отключения вирусами", s.Tamper ? HealthLevel.OK : HealthLevel.Warn, s.Tamper ? "Включена" : "Выключена. Windows разрешает включить её только вручную: «Безопасность Windows» → Защита от вирусов и угроз → Управление настройками → Защита от подделки.", "manual");
                }
            }
            return r;
        }

        /// <summary>
        /// Builds a fixed report of four errors without touching the machine.
        /// </summary>
        public static HealthReport DemoBroken()
        {
            HealthReport r = new HealthReport();
            Add(r, "Файлы защиты Windows", HealthLevel.Error, "Удалены — вероятно, программой для «облегчения» Windows. Вернуть их может только восстановление файлов Windows.", "deep");
            Add(r, "Служба защиты", HealthLevel.Error, "Отключена — защита не запускается вместе с Windows.", "auto");
            Add(r, "Запреты в политиках Windows", HealthLevel.Error, "Защиту выключают настройки политик (DisableAntiSpyware, DisableRealtimeMonitoring). Так делают программы-«твикеры» и некоторые вирусы.", "auto");
            Add(r, "Подмена запуска защиты", HealthLevel.Error, "Запуск подменён через реестр (MsMpEng.exe) — так защиту блокируют вирусы.", "auto");
            return r;
        }

        // Ремонт всего найденного; всё под одним запросом прав. Лог — строки STATUS|TEXT.
        public static string AdminRepair(bool updateBases)
        {
            // Every line has the form STATUS|TEXT, with STATUS being OK, FAIL or REBOOT.
            StringBuilder log = new StringBuilder();
            bool reboot = false;

            // n counts only values that existed and were deleted. A failure on one policy is
            // logged and the loop goes on to the next.
            int n = 0;
            foreach (string[] pol in Policies)
            {
                try
                {
                    // The key is opened writable, which needs administrator rights; a denial lands
                    // in the catch below.
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(pol[0], true))
                    {
                        // Deletes the value whatever its type or content, including zero values
                        // that FoundPolicies would not report.
                        if (k != null && k.GetValue(pol[1]) != null) { k.DeleteValue(pol[1], false); n++; }
                    }
                }
                catch (Exception ex) { log.AppendLine("FAIL|Не удалось убрать запрет " + pol[1] + ": " + ex.Message); }
            }
            // Removing policy values sets the reboot flag.
            if (n > 0) { log.AppendLine("OK|Убраны запреты в политиках: " + n); reboot = true; }

            n = 0;
            foreach (string exe in GuardExes)
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Ifeo + "\\" + exe, true))
                    {
                        if (k != null && k.GetValue("Debugger") != null) { k.DeleteValue("Debugger", false); n++; }
                    }
                }
                catch (Exception ex) { log.AppendLine("FAIL|Не удалось убрать подмену " + exe + ": " + ex.Message); }
            }
            // Unlike policy removal, clearing Debugger values does not set the reboot flag.
            if (n > 0) log.AppendLine("OK|Убрана подмена запуска: " + n);

            // службы: запрет снимаем через Start, не вышло — через sc.exe
            foreach (object[] s in Services)
            {
                string nm = (string)s[0];
                int def = (int)s[1];
                // Only services whose Start is 4 (disabled) are touched; manual or automatic ones
                // are left as they are.
                if (ServiceStart(nm) != 4) continue;
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + nm, true))
                        k.SetValue("Start", def, RegistryValueKind.DWord);
                    log.AppendLine("OK|Служба " + nm + " снова запускается с Windows");
                    reboot = true;
                }
                catch
                {
                    // Maps the stored default to sc.exe terms: 2 becomes auto and anything else
                    // becomes demand. The space after "start=" is part of sc.exe's syntax.
                    RunHidden("sc.exe", "config " + nm + " start= " + (def == 2 ? "auto" : "demand"));
                    // Success is judged by re-reading Start from the registry, since RunHidden's
                    // output is ignored.
                    if (ServiceStart(nm) != 4) { log.AppendLine("OK|Служба " + nm + " снова запускается с Windows"); reboot = true; }
                    else log.AppendLine("FAIL|Службу " + nm + " Windows не дала включить. Поможет «Восстановить файлы Windows».");
                }
            }

            // Starting is attempted only if the service key exists and the service is stopped. It
            // then polls once per second, up to 20 times, before logging the outcome.
            if (ServiceStart("WinDefend") >= 0 && !ServiceRunning("WinDefend"))
            {
                RunHidden("sc.exe", "start WinDefend");
                for (int i = 0; i < 20 && !ServiceRunning("WinDefend"); i++) Thread.Sleep(1000);
                log.AppendLine(ServiceRunning("WinDefend") ? "OK|Служба защиты запущена" : "FAIL|Служба защиты не запустилась — скорее всего, сработает после перезагрузки");
            }

            // выключенные части включаем через WMI — родной путь Defender
            try
            {
                List<string> td = new List<string>();
                // The Defender WMI provider may not answer right after the service starts. The
                // loop retries up to 15 times, one second apart, and a successful query ends it
                // even if no instance is returned.
                for (int i = 0; i < 15; i++)
                {
                    try
                    {
                        using (ManagementObjectSearcher q = new ManagementObjectSearcher(NS, "SELECT * FROM MSFT_MpPreference"))
                        {
                            foreach (ManagementObject o in q.Get())
                            {
                                // DisableScriptScanning is also checked here, although it has no
                                // registry policy in the Policies list.
                                string[] props = { "DisableRealtimeMonitoring", "DisableBehaviorMonitoring", "DisableIOAVProtection", "DisableScriptScanning" };
                                foreach (string pn in props)
                                {
                                    object val = null;
                                    try { val = o[pn]; } catch { }
                                    // A setting is collected only when it reads as boolean true,
                                    // meaning that part of protection is turned off.
                                    if (val is bool && (bool)val) td.Add(pn);
                                }
                                o.Dispose();
                            }
                        }
                        break;
                    }
                    catch { Thread.Sleep(1000); }
                }
                if (td.Count > 0)
                {
                    using (ManagementClass mc = new ManagementClass(NS, "MSFT_MpPreference", null))
                    {
                        // The static Set method receives only the collected settings, each set to
                        // false; parameters left out are not passed.
                        ManagementBaseObject ip = mc.GetMethodParameters("Set");
                        foreach (string pn in td) ip[pn] = false;
                        ManagementBaseObject res = mc.InvokeMethod("Set", ip, null);
                        object ret = null;
                        try { ret = res == null ? null : res["ReturnValue"]; } catch { }
                        // A nonzero ReturnValue is logged as a refusal with its code. A missing or
                        // unreadable ReturnValue counts as success.
                        if (ret != null && Convert.ToInt64(ret) != 0) log.AppendLine("FAIL|Защита отказалась включиться, код " + ret);
                        else log.AppendLine("OK|Включены выключенные части защиты: " + td.Count);
                    }
                }
            }
            catch (Exception ex) { log.AppendLine("FAIL|Не удалось включить защиту: " + ex.Message); }

            // задача возобновления после паузы больше не нужна
            try
            {
                // Uses Task Scheduler through COM with late binding. It deletes the pause-resume
                // task from the root folder, and any error, such as the task not existing, is
                // ignored.
                dynamic ts = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
                ts.Connect();
                ts.GetFolder("\\").DeleteTask(AdminOps.ResumeTask, 0);
            }
            catch { }

            if (updateBases)
            {
                StringBuilder jobLog = new StringBuilder();
                try
                {
                    MpJob job = new MpJob();
                    // Runs a signature update through MpJob; an exit code of 0 counts as success.
                    int rc = job.Run("-SignatureUpdate", jobLog);
                    log.AppendLine(rc == 0 ? "OK|Базы обновлены" : "FAIL|Базы не обновились (код " + rc + ")");
                }
                catch (Exception ex) { log.AppendLine("FAIL|Базы не обновились: " + ex.Message); }
            }

            // The REBOOT marker has empty text and is always the last line when present.
            if (reboot) log.AppendLine("REBOOT|");
            return log.ToString();
        }

        /// <summary>
        /// Runs a process with no window and returns its standard output, or the exception message
        /// if it cannot start. Standard output is read to the end before waiting, and the wait is
        /// capped at 30 seconds.
        /// </summary>
        private static string RunHidden(string exe, string args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    string o = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(30000);
                    return o;
                }
            }
            catch (Exception ex) { return ex.Message; }
        }

        // Восстановление файлов Windows: отдельное окно, которое качает чистые файлы из Microsoft. 10–30 минут и нужен запрос прав
        public static bool StartDeepRepair(out string error)
        {
            error = null;
            // /k keeps the console open after the commands finish. The & chains DISM and then sfc
            // in sequence, and chcp 65001 switches the console to UTF-8 so the Cyrillic messages
            // display correctly.
            string step = "/k title Дозор — восстановление файлов Windows & chcp 65001 >nul & echo Восстановление файлов Windows. Это займёт 10–30 минут, нужен интернет. Не закрывайте окно. & echo. & DISM /Online /Cleanup-Image /RestoreHealth & sfc /scannow & echo. & echo Готово. Перезагрузите компьютер, затем откройте Дозор и снова нажмите «Проверить защиту».";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", step);
                // The runas verb only works through the shell, so UseShellExecute must be true. It
                // shows the elevation prompt.
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                // Returns right after launch without waiting, because the repair runs in its own
                // window for a long time.
                using (Process p = Process.Start(psi)) { }
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                error = "Вы отменили запрос прав администратора";
                return false;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        // страница загрузки Windows: 11 на сборках 22000+, иначе 10
        public static string WindowsDownloadUrl()
        {
            // Picks the page by build number: build 19045 gets the Windows 10 page, and 22631 gets
            // the Windows 11 page.
            if (Environment.OSVersion.Version.Build < 22000)
                return "https://www.microsoft.com/ru-ru/software-download/windows10";
            return "https://www.microsoft.com/ru-ru/software-download/windows11";
        }
    }
}
