/*
 * Reads the protection's status, threat history and preferences through WMI in the Defender
 * namespace. It also parses MpCmdRun's quarantine listing and changes exclusions, preferences and
 * the policies that hide the Windows Security icon and notifications. Work that needs rights goes
 * through RunAdmin. RunAdmin either calls AdminOps in this process or starts an elevated copy of
 * the executable with --admin and reads its answer back from a temporary file. The WMI property
 * helpers return defaults instead of throwing, so a missing property gives "", false, the given
 * default or DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Vallalin
{
    // Встроенная защита Windows: состояние и журнал через WMI, карантин через MpCmdRun,
    // исключения и политики — с правами администратора (Defender.RunAdmin → AdminOps).
    internal static class Defender
    {
        private const string NS = @"root\Microsoft\Windows\Defender";
        /// <summary>
        /// Each value name under this key is a path, and ReadExclusions lists it with the kind
        /// "temp".
        /// </summary>
        private const string TempExclKey = @"SOFTWARE\Microsoft\Windows Defender\Exclusions\TemporaryPaths";
        private const string UxKey = @"SOFTWARE\Microsoft\Windows Defender\UX Configuration";
        private const string SystrayPol = @"SOFTWARE\Policies\Microsoft\Windows Defender Security Center\Systray";
        private const string NotifyPol = @"SOFTWARE\Policies\Microsoft\Windows Defender Security Center\Notifications";

        /// <summary>
        /// Cache for PurgeDays. purgeRead starts at MinValue so the first read always queries WMI.
        /// </summary>
        private static int purgeDays;
        private static DateTime purgeRead = DateTime.MinValue;

        public static bool IsAdmin
        {
            get
            {
                // Any failure while checking the token counts as not an administrator, which sends
                // the work through the elevated path.
                try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
                catch { return false; }
            }
        }

        // ---------------- состояние ----------------

        public static DefStatus GetStatus()
        {
            DefStatus s = new DefStatus();
            try
            {
                using (ManagementObjectSearcher q = new ManagementObjectSearcher(NS, "SELECT * FROM MSFT_MpComputerStatus"))
                    foreach (ManagementObject o in q.Get())
                    {
                        // Antivirus is reported as enabled only when both the service flag and the
                        // antivirus flag are true.
                        s.AvEnabled = Bool(o, "AMServiceEnabled") && Bool(o, "AntivirusEnabled");
                        s.RealTime = Bool(o, "RealTimeProtectionEnabled");
                        s.Behavior = Bool(o, "BehaviorMonitorEnabled");
                        s.Ioav = Bool(o, "IoavProtectionEnabled");
                        s.Tamper = Bool(o, "IsTamperProtected");
                        s.SigUpdated = Time(o, "AntivirusSignatureLastUpdated");
                        s.QuickScanEnd = Time(o, "QuickScanEndTime");
                        s.FullScanEnd = Time(o, "FullScanEndTime");
                        s.RunningMode = Str(o, "AMRunningMode");
                        s.SigVersion = Str(o, "AntivirusSignatureVersion");
                        s.EngineVersion = Str(o, "AMEngineVersion");
                        s.ProductVersion = Str(o, "AMProductVersion");
                        // Windows gives 65535 (or more) days when the signatures were never
                        // updated; the age is then counted from the update time when it is known.
                        long age = Num(o, "AntivirusSignatureAge", -1);
                        // An age of 3 gives 3. An age of 65535 with an update time 10 days ago
                        // gives 10. With no usable age and no update time, the result is 9999.
                        s.SigAgeDays = age >= 0 && age < 65535 ? (int)age
                            : s.SigUpdated != DateTime.MinValue ? Math.Max(0, (DateTime.Now - s.SigUpdated).Days) : 9999;
                        // Ok is set only when at least one status object arrived; otherwise the
                        // line after the loop fills in Error.
                        o.Dispose();
                        s.Ok = true;
                    }
                if (!s.Ok) s.Error = "служба защиты не сообщила состояние";
            }
            catch (Exception e) { s.Ok = false; s.Error = e.Message; }

            // The firewall is queried separately, so a failure here sets only FirewallKnown and
            // leaves the protection status as it is.
            try
            {
                List<string> off = new List<string>();
                int all = 0;
                using (ManagementObjectSearcher q = new ManagementObjectSearcher(@"root\StandardCimv2", "SELECT Name, Enabled FROM MSFT_NetFirewallProfile"))
                    foreach (ManagementObject o in q.Get())
                    {
                        all++;
                        // Enabled is GpoBoolean: 1 true, 0 false, 2 not configured (which is on).
                        if (Num(o, "Enabled", 1) == 0) off.Add(ProfileName(Str(o, "Name")));
                        o.Dispose();
                    }
                s.FirewallKnown = all > 0;
                // FirewallOn means at least one profile is on. With three profiles and Public off,
                // FirewallOn is true and FirewallOff is "общественная сеть". With no profiles,
                // both FirewallOn and FirewallKnown are false.
                s.FirewallOn = off.Count < all;
                s.FirewallOff = string.Join(", ", off.ToArray());
            }
            catch { s.FirewallKnown = false; }

            s.OtherAv = Repair.OtherAntivirus();
            return s;
        }

        private static string ProfileName(string n)
        {
            switch (n)
            {
                case "Domain": return "доменная сеть";
                case "Private": return "частная сеть";
                case "Public": return "общественная сеть";
                default: return n;
            }
        }

        // ---------------- журнал угроз ----------------

        /// <summary>История обнаружений, новые сверху. Бросает исключение, если защита не ответила.</summary>
        public static List<Detection> GetDetections()
        {
            // Threat names and severities are loaded first, keyed by ThreatID, because detection
            // objects carry only the ID. Unlike GetStatus, WMI errors here are not caught.
            Dictionary<long, object[]> threats = new Dictionary<long, object[]>();
            using (ManagementObjectSearcher q = new ManagementObjectSearcher(NS, "SELECT ThreatID, ThreatName, SeverityID FROM MSFT_MpThreat"))
                foreach (ManagementObject o in q.Get())
                {
                    threats[Num(o, "ThreatID", 0)] = new object[] { Str(o, "ThreatName"), (int)Num(o, "SeverityID", 0) };
                    o.Dispose();
                }
            List<Detection> list = new List<Detection>();
            using (ManagementObjectSearcher q = new ManagementObjectSearcher(NS, "SELECT * FROM MSFT_MpThreatDetection"))
                foreach (ManagementObject o in q.Get())
                {
                    Detection d = new Detection();
                    d.ThreatId = Num(o, "ThreatID", 0);
                    object[] t;
                    if (threats.TryGetValue(d.ThreatId, out t)) { d.Name = (string)t[0]; d.Severity = (int)t[1]; }
                    // A detection whose threat is missing from the first query is named "Угроза"
                    // followed by its ID.
                    if (d.Name == "") d.Name = "Угроза " + d.ThreatId;
                    d.StatusId = (int)Num(o, "ThreatStatusID", 0);
                    d.Success = Bool(o, "ActionSuccess");
                    d.Time = Time(o, "InitialDetectionTime");
                    d.Changed = Time(o, "LastThreatStatusChangeTime");
                    // Without a status-change time, the detection time is used, so Changed is
                    // never earlier than a known Time.
                    if (d.Changed == DateTime.MinValue) d.Changed = d.Time;
                    d.Process = Str(o, "ProcessName");
                    object res = Get(o, "Resources");
                    if (res is string[])
                        foreach (string r in (string[])res)
                        {
                            // "file:_C:\path" and "containerfile:_C:\archive.zip" name files; other
                            // resources (processes, registry keys) are not files.
                            Match m = Regex.Match(r, "^(?:file|containerfile):_(.+)$", RegexOptions.IgnoreCase);
                            // A file named by several resources is added only once.
                            if (m.Success && !d.Files.Contains(m.Groups[1].Value)) d.Files.Add(m.Groups[1].Value);
                        }
                    o.Dispose();
                    list.Add(d);
                }
            // Sorted by InitialDetectionTime, newest first; detections without a time come last.
            list.Sort(delegate(Detection a, Detection b) { return b.Time.CompareTo(a.Time); });
            return list;
        }

        public static string SeverityText(int severity)
        {
            switch (severity)
            {
                // Any other value, including 0 and 3, reads as unknown.
                case 1: return "Низкая";
                case 2: return "Средняя";
                case 4: return "Высокая";
                case 5: return "Критическая";
                default: return "Неизвестна";
            }
        }

        /// <summary>Состояние угрозы по ThreatStatusID Защитника.</summary>
        public static string StatusText(int statusId)
        {
            switch (statusId)
            {
                case 0: return "Неизвестно";
                case 1: return "Обнаружена";
                case 2: return "Вылечена";
                case 3: return "В карантине";
                case 4: return "Удалена";
                case 5: return "Разрешена";
                case 6: return "Заблокирована";
                case 102: return "Не удалось поместить в карантин";
                case 103: return "Не удалось удалить";
                case 104: return "Не удалось разрешить";
                case 105: return "Брошена";
                case 107: return "Не удалось заблокировать";
                default: return "Состояние " + statusId;
            }
        }

        /// <summary>Угроза обезврежена: вылечена, в карантине, удалена или заблокирована.</summary>
        public static bool StatusIsSafe(int statusId)
        {
            // Status 5 is not counted as neutralised; StatusIsUserChoice covers it instead.
            return statusId == 2 || statusId == 3 || statusId == 4 || statusId == 6;
        }

        /// <summary>Состояние — решение самого пользователя (файл разрешён или восстановлен).</summary>
        public static bool StatusIsUserChoice(int statusId)
        {
            return statusId == 5;
        }

        // ---------------- карантин ----------------

        /// <summary>Через сколько дней Windows удаляет файлы из карантина; 0 — не удаляет.</summary>
        public static int PurgeDays
        {
            get
            {
                // Read at most once a minute: the quarantine list asks for every row.
                if ((DateTime.Now - purgeRead).TotalSeconds > 60)
                {
                    // If reading fails, 90 days is assumed. The read time is updated either way,
                    // so a failed read is retried only after the next minute.
                    try { purgeDays = (int)Pref("QuarantinePurgeItemsAfterDelay", 90); }
                    catch { purgeDays = 90; }
                    purgeRead = DateTime.Now;
                }
                return purgeDays;
            }
        }

        public static DateTime PurgeDate(DateTime quarantinedLocal)
        {
            int days = PurgeDays;
            // Zero or negative days, or an unknown quarantine time, give MinValue. Otherwise the
            // date is the quarantine time plus the days, for example 90 days later.
            if (days <= 0 || quarantinedLocal == DateTime.MinValue) return DateTime.MinValue;
            return quarantinedLocal.AddDays(days);
        }

        /// <summary>
        /// Карантин. Windows показывает его только администратору: без прав и без elevate —
        /// needAdmin и пустой список; с elevate — через запрос прав.
        /// </summary>
        public static List<QItem> GetQuarantine(bool elevate, out string err, out bool needAdmin)
        {
            err = null;
            needAdmin = false;
            // Without rights and without elevate, this returns at once with needAdmin and no
            // prompt.
            if (!IsAdmin && !elevate) { needAdmin = true; return new List<QItem>(); }
            string o;
            // On failure, needAdmin is reported only when this process lacks rights, for example
            // when the prompt was declined.
            if (!RunAdmin(out o, out err, "quarantine")) { needAdmin = !IsAdmin; return new List<QItem>(); }
            return ParseQuarantine(o);
        }

        /// <summary>Разбирает вывод «MpCmdRun -Restore -ListAll».</summary>
        public static List<QItem> ParseQuarantine(string output)
        {
            List<QItem> list = new List<QItem>();
            // Maps threat name to ID, ignoring case. If WMI fails, the map stays empty and items
            // keep the default ThreatId.
            Dictionary<string, long> ids = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (ManagementObjectSearcher q = new ManagementObjectSearcher(NS, "SELECT ThreatID, ThreatName FROM MSFT_MpThreat"))
                    foreach (ManagementObject o in q.Get()) { ids[Str(o, "ThreatName")] = Num(o, "ThreatID", 0); o.Dispose(); }
            }
            catch { }
            string threat = null;
            foreach (string raw in output.Split('\n'))
            {
                string line = raw.Trim();
                Match t = Regex.Match(line, @"^ThreatName\s*=\s*(.+)$");
                if (t.Success) { threat = t.Groups[1].Value.Trim(); continue; }
                // Each block starts with a "ThreatName = X" line, and the following "kind:path"
                // lines, with an optional "quarantined at <time>", are items of that threat. Lines
                // before the first ThreatName are skipped. For example, "file:C:\dl\a.exe
                // quarantined at <time>" gives Kind "file" and Path "C:\dl\a.exe".
                Match f = Regex.Match(line, @"^(\w+):(.+?)(?:\s+quarantined at\s+(.+?))?\s*$");
                if (threat == null || !f.Success) continue;
                QItem it = new QItem { Threat = threat, Kind = f.Groups[1].Value, Path = f.Groups[2].Value.Trim() };
                long id;
                if (ids.TryGetValue(threat, out id)) it.ThreatId = id;
                it.When = ParseUtc(f.Groups[3].Value);
                list.Add(it);
            }
            return list;
        }

        private static DateTime ParseUtc(string s)
        {
            // A trailing "(UTC)" is removed. The text is then tried with the invariant, current
            // and Russian cultures, always read as UTC. Empty or unparseable text gives MinValue.
            s = Regex.Replace(s ?? "", @"\s*\(UTC\)\s*$", "");
            DateTime d;
            foreach (CultureInfo c in new[] { CultureInfo.InvariantCulture, CultureInfo.CurrentCulture, CultureInfo.GetCultureInfo("ru-RU") })
                if (DateTime.TryParse(s, c, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d)) return DateTime.SpecifyKind(d, DateTimeKind.Utc);
            return DateTime.MinValue;
        }

        /// <summary>
        /// Восстанавливает все файлы угрозы (и добавляет excludePath в исключения). С waitKey
        /// («ThreatId|Time.Ticks» обнаружения) сначала ждёт, пока Защитник поместит файл в
        /// карантин. Возвращает свежий список карантина или null с err.
        /// </summary>
        public static List<QItem> RestoreElevated(string threat, string excludePath, string waitKey, out string err)
        {
            err = null;
            if (waitKey != null)
            {
                // Up to 3 minutes: Defender usually finishes within 20 seconds.
                for (int i = 0; ; i++)
                {
                    Detection d = null;
                    // waitKey matches "ThreatId|Ticks" of a detection. A detection not found yet,
                    // or still at status 0 or 1, keeps the loop waiting.
                    try { d = GetDetections().Find(delegate(Detection x) { return x.ThreatId + "|" + x.Time.Ticks == waitKey; }); }
                    catch { }
                    if (d != null && d.StatusId == 3) break;
                    if (d != null && d.StatusId != 0 && d.StatusId != 1) { err = "файл не попал в карантин (" + StatusText(d.StatusId).ToLowerInvariant() + "), восстанавливать нечего"; return null; }
                    // The loop makes 91 checks with 2 seconds between them, about three minutes,
                    // before giving up.
                    if (i >= 90) { err = "Защитник так и не закончил обезвреживать файл"; return null; }
                    Thread.Sleep(2000);
                }
            }
            string o;
            // A null excludePath is sent as "", which makes AdminOps skip adding an exclusion.
            if (!RunAdmin(out o, out err, "restore", threat, excludePath ?? "")) return null;
            return ParseQuarantine(o);
        }

        // ---------------- исключения ----------------

        /// <summary>Исключения (path / ext / proc, и temp — временные после восстановления).</summary>
        public static List<Excl> GetExclusions(bool elevate, out string err, out bool needAdmin)
        {
            err = null;
            needAdmin = false;
            // Unlike GetQuarantine, failures here return null instead of an empty list.
            if (!IsAdmin && !elevate) { needAdmin = true; return null; }
            string o;
            if (!RunAdmin(out o, out err, "excl-list")) { needAdmin = !IsAdmin; return null; }
            return ParseExcl(o);
        }

        public static List<Excl> ChangeExclusion(bool add, string kind, string value, out string err)
        {
            string o;
            if (!RunAdmin(out o, out err, "excl", add ? "add" : "remove", kind, value)) return null;
            return ParseExcl(o);
        }

        /// <summary>Строки «EXCL|вид|значение» от AdminOps.</summary>
        public static List<Excl> ParseExcl(string output)
        {
            List<Excl> list = new List<Excl>();
            foreach (string raw in output.Split('\n'))
            {
                // The line is split into at most three parts, so a value containing '|' stays
                // whole, and the \r of CRLF output is removed first.
                string[] p = raw.TrimEnd('\r').Split(new[] { '|' }, 3);
                if (p.Length == 3 && p[0] == "EXCL") list.Add(new Excl { Kind = p[1], Value = p[2] });
            }
            return list;
        }

        /// <summary>Исключения, как их видит администратор: настройки Защитника и временные пути.</summary>
        public static List<Excl> ReadExclusions()
        {
            List<Excl> list = new List<Excl>();
            // Maps the short kinds to preference properties; WriteExclusion uses the same mapping
            // the other way round.
            string[][] kinds = { new[] { "path", "ExclusionPath" }, new[] { "ext", "ExclusionExtension" }, new[] { "proc", "ExclusionProcess" } };
            foreach (string[] k in kinds)
                foreach (string s in PrefList(k[1])) list.Add(new Excl { Kind = k[0], Value = s });
            try
            {
                // A missing key simply adds no temp entries, and a read error is ignored.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(TempExclKey))
                    if (k != null) foreach (string n in k.GetValueNames()) list.Add(new Excl { Kind = "temp", Value = n });
            }
            catch { }
            return list;
        }

        /// <summary>Добавить или убрать исключение (с правами администратора).</summary>
        public static void WriteExclusion(bool add, string kind, string value)
        {
            string prop = kind == "ext" ? "ExclusionExtension" : kind == "proc" ? "ExclusionProcess" : kind == "path" ? "ExclusionPath" : null;
            // "temp" and unknown kinds throw, so temporary exclusions cannot be removed through
            // this method.
            if (prop == null) throw new Exception("Такое исключение убрать нельзя");
            // The value is wrapped in an array because the exclusion properties are string lists.
            InvokePref(add ? "Add" : "Remove", prop, new[] { value });
        }

        // ---------------- настройки Защитника ----------------

        /// <summary>Значение MSFT_MpPreference.</summary>
        public static long Pref(string name, long def)
        {
            // Returns the value from the first preference object. When no object comes back, or
            // the property is missing or cannot be converted, the result is def. WMI query errors
            // are not caught here.
            using (ManagementObjectSearcher q = new ManagementObjectSearcher(NS, "SELECT " + name + " FROM MSFT_MpPreference"))
                foreach (ManagementObject o in q.Get()) { long v = Num(o, name, def); o.Dispose(); return v; }
            return def;
        }

        /// <summary>Список из MSFT_MpPreference (исключения, разрешённые программы); пустой, если его нет.</summary>
        public static List<string> PrefList(string name)
        {
            List<string> list = new List<string>();
            using (ManagementObjectSearcher q = new ManagementObjectSearcher(NS, "SELECT " + name + " FROM MSFT_MpPreference"))
                foreach (ManagementObject o in q.Get())
                {
                    // A missing or non-array property gives an empty list, and empty strings are
                    // dropped along with the placeholders.
                    string[] v = Get(o, name) as string[];
                    // Without rights Windows answers with a placeholder instead of the list.
                    if (v != null) foreach (string s in v) if (s != "" && !s.StartsWith("N/A")) list.Add(s);
                    o.Dispose();
                }
            return list;
        }

        /// <summary>Вызов Set/Add/Remove у MSFT_MpPreference; ошибка — исключение.</summary>
        public static void InvokePref(string method, string name, object value)
        {
            using (ManagementClass mc = new ManagementClass(NS, "MSFT_MpPreference", null))
            {
                ManagementBaseObject ip = mc.GetMethodParameters(method);
                ip[name] = value;
                ManagementBaseObject res = mc.InvokeMethod(method, ip, null);
                object ret = null;
                // A missing ReturnValue counts as success. A nonzero value throws with that code
                // in the message.
                try { ret = res == null ? null : res["ReturnValue"]; } catch { }
                if (ret != null && Convert.ToInt64(ret) != 0) throw new Exception("Защитник отказался менять настройку (код " + ret + ")");
            }
        }

        // ---------------- «Только Дозор» ----------------

        /// <summary>Стандартный значок «Безопасности Windows» спрятан политикой.</summary>
        public static bool DefenderUiHidden
        {
            // Only the DWORD value 1 counts as hidden; a missing key or any other value means
            // shown.
            get { return RegDword(SystrayPol, "HideSystray") == 1; }
        }

        /// <summary>Уведомления Защитника скрыты. Запись требует прав администратора (HKLM).</summary>
        public static bool DefenderToastsHidden
        {
            get { return RegDword(UxKey, "Notification_Suppress") == 1; }
            set
            {
                // Hiding writes 1. Showing deletes the value instead of writing 0, and no error is
                // raised if the value is already missing.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(UxKey))
                    if (value) k.SetValue("Notification_Suppress", 1, RegistryValueKind.DWord);
                    else k.DeleteValue("Notification_Suppress", false);
            }
        }

        /// <summary>С правами администратора: политики, прячущие значок и уведомления «Безопасности Windows».</summary>
        public static void WriteUiPolicies(bool hide)
        {
            // Hiding sets the policy values. Un-hiding deletes them, so Windows falls back to its
            // default behaviour.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(SystrayPol))
                if (hide) k.SetValue("HideSystray", 1, RegistryValueKind.DWord); else k.DeleteValue("HideSystray", false);
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(NotifyPol))
                foreach (string n in new[] { "DisableNotifications", "DisableEnhancedNotifications" })
                    if (hide) k.SetValue(n, 1, RegistryValueKind.DWord); else k.DeleteValue(n, false);
            // The same call also sets or clears the notification suppression in the UX key.
            DefenderToastsHidden = hide;
        }

        private static int RegDword(string key, string name)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                {
                    object v = k == null ? null : k.GetValue(name);
                    // A missing key, a value that is not a DWORD, or a read error all give 0.
                    return v is int ? (int)v : 0;
                }
            }
            catch { return 0; }
        }

        // ---------------- ошибки обновления ----------------

        /// <summary>Понятное объяснение кода ошибки обновления баз «0x########».</summary>
        public static string ExplainHr(string hex)
        {
            // The code is lowercased before matching so "0x8024402C" is recognised. A known code
            // gives "reason (hex)" with the caller's own spelling; an unknown one gives "ошибка"
            // plus the hex text.
            string h = (hex ?? "").ToLowerInvariant();
            string why;
            switch (h)
            {
                case "0x8024402c": case "0x80072ee7": why = "не удаётся найти сервер обновлений"; break;
                case "0x80072efd": case "0x80072efe": case "0x80244021": why = "нет связи с сервером обновлений"; break;
                case "0x80072ee2": case "0x8024401b": why = "сервер обновлений не ответил вовремя"; break;
                case "0x80244022": case "0x8024401c": why = "сервер обновлений сейчас перегружен"; break;
                case "0x80070422": why = "отключена служба, через которую приходят обновления"; break;
                case "0x80240016": why = "сейчас уже идёт другая установка обновлений"; break;
                case "0x80070005": why = "Windows не дала прав на обновление"; break;
                case "0x80070070": why = "на диске не хватает места"; break;
                case "0x8050a003": case "0x80508015": why = "повреждены файлы защиты"; break;
                default: return "ошибка " + hex;
            }
            return why + " (" + hex + ")";
        }

        // ---------------- права администратора ----------------

        /// <summary>Один аргумент командной строки по правилам Windows (CommandLineToArgvW).</summary>
        public static string QuoteArg(string s)
        {
            if (s == null) s = "";
            // Text with no space, tab or quote is returned as it is. An empty string becomes two
            // quotes so it still counts as one argument.
            if (s != "" && s.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return s;
            StringBuilder b = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in s)
            {
                if (c == '\\') { slashes++; continue; }
                // Backslashes are literal unless a quote follows them: then each is doubled.
                b.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                b.Append(c);
            }
            // Trailing backslashes are doubled before the closing quote. For example, C:\my dir\
            // becomes "C:\my dir\\" and a"b becomes "a\"b".
            b.Append('\\', slashes * 2).Append('"');
            return b.ToString();
        }

        /// <summary>
        /// Выполняет служебное действие (AdminOps) с правами администратора: в этом же процессе,
        /// если права уже есть, иначе — в копии Дозора, запущенной через запрос прав Windows.
        /// output — строки, которые вернуло действие.
        /// </summary>
        public static bool RunAdmin(out string output, out string error, params string[] args)
        {
            output = "";
            error = null;
            if (IsAdmin)
            {
                StringWriter w = new StringWriter();
                bool ok = AdminOps.Run(args, w, out error);
                output = w.ToString();
                return ok;
            }
            // A new GUID for each call keeps concurrent elevated calls from sharing one output
            // file.
            string outFile = Path.Combine(Path.GetTempPath(), "vallalin-admin-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                // Every argument is quoted by the same rules the elevated copy's command line will
                // be split by, so paths with spaces arrive unchanged.
                StringBuilder cmd = new StringBuilder("--admin --out " + QuoteArg(outFile));
                foreach (string a in args) cmd.Append(' ').Append(QuoteArg(a));
                ProcessStartInfo psi = new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath, cmd.ToString());
                // The runas verb works only with UseShellExecute, and output cannot be redirected
                // that way, so the answer comes back through the temporary file.
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi))
                {
                    // Blocks the caller until the elevated copy exits. Exit code 0 means success.
                    // Otherwise an ERR| line in the output gives the message, and without one a
                    // generic message with the exit code is used.
                    p.WaitForExit();
                    output = File.Exists(outFile) ? File.ReadAllText(outFile, Encoding.UTF8) : "";
                    if (p.ExitCode == 0) return true;
                    Match m = Regex.Match(output, @"^ERR\|(.*)$", RegexOptions.Multiline);
                    error = m.Success ? m.Groups[1].Value.Trim() : "служебный процесс завершился с кодом " + p.ExitCode;
                    return false;
                }
            }
            catch (Win32Exception e)
            {
                // 1223: the user said no to the Windows prompt.
                error = e.NativeErrorCode == 1223 ? "Вы отменили запрос прав администратора" : e.Message;
                return false;
            }
            catch (Exception e) { error = e.Message; return false; }
            finally { try { File.Delete(outFile); } catch { } }
        }

        // ---------------- чтение свойств WMI ----------------

        private static object Get(ManagementBaseObject o, string name)
        {
            // Any error while reading a property, such as one the class does not have, gives null.
            try { return o[name]; } catch { return null; }
        }

        private static string Str(ManagementBaseObject o, string name)
        {
            // Invariant culture keeps numbers and versions independent of the user's locale; null
            // gives "".
            return Convert.ToString(Get(o, name), CultureInfo.InvariantCulture) ?? "";
        }

        private static bool Bool(ManagementBaseObject o, string name)
        {
            object v = Get(o, name);
            // Only a real boolean true counts; null or a value of another type gives false.
            return v is bool && (bool)v;
        }

        private static long Num(ManagementBaseObject o, string name, long def)
        {
            // Null gives def, and so does a value that cannot be converted to a 64-bit integer.
            try { object v = Get(o, name); return v == null ? def : Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch { return def; }
        }

        /// <summary>Время WMI (строка DMTF) в местном времени; MinValue, если его нет.</summary>
        private static DateTime Time(ManagementBaseObject o, string name)
        {
            string v = Get(o, name) as string;
            if (string.IsNullOrEmpty(v)) return DateTime.MinValue;
            // Converts a DMTF string to local time; text that cannot be parsed gives MinValue.
            try { return ManagementDateTimeConverter.ToDateTime(v); }
            catch { return DateTime.MinValue; }
        }
    }
}
