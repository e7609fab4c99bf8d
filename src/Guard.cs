using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Vallalin
{
    // Защита от нежелательных программ и шифровальщиков, и проверка исключений на подозрительность.
    internal static class Guard
    {
        /// <summary>Защита от нежелательных программ: 1 вкл., 2 только журнал, 0 выкл., меньше нуля — защита не отвечает.</summary>
        public static int Pua { get { return State("PUAProtection"); } }

        /// <summary>Защита от шифровальщиков (контролируемый доступ к папкам), те же коды.</summary>
        public static int Cfa { get { return State("EnableControlledFolderAccess"); } }

        private static int State(string pref)
        {
            try
            {
                // Controlled folder access also has 3 (block disk changes only) and 4 (audit them):
                // on and audit as far as the switch goes.
                long v = Defender.Pref(pref, -1);
                return v == 3 ? 1 : v == 4 ? 2 : (int)v;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Применяет "pua", "cfa", "only" = "1"/"0" одним запросом прав. null — всё применено,
        /// иначе текст ошибки.
        /// </summary>
        public static string ApplyPrefs(Dictionary<string, string> prefs)
        {
            if (prefs.Count == 0) return null;
            List<string> args = new List<string> { "prefs" };
            foreach (KeyValuePair<string, string> kv in prefs) args.Add(kv.Key + "=" + kv.Value);
            string o, err;
            if (!Defender.RunAdmin(out o, out err, args.ToArray())) return err;
            List<string> fails = new List<string>();
            foreach (string ln in o.Split('\n')) if (ln.Trim().StartsWith("FAIL|")) fails.Add(ln.Trim().Substring(5));
            return fails.Count > 0 ? string.Join("; ", fails.ToArray()) : null;
        }

        /// <summary>С правами администратора: одна настройка из ApplyPrefs; строка FAIL| при отказе.</summary>
        public static string AdminPref(string key, bool on)
        {
            try
            {
                if (key == "pua") Defender.InvokePref("Set", "PUAProtection", (byte)(on ? 1 : 0));
                else if (key == "cfa") Defender.InvokePref("Set", "EnableControlledFolderAccess", (byte)(on ? 1 : 0));
                else if (key == "only") Defender.WriteUiPolicies(on);
                else return "FAIL|неизвестная настройка " + key;
                // Дозор itself stays allowed to change protected folders (cleanup, the browser
                // wipe); uninstall takes it off the list again.
                if (key == "cfa" && on) AdminCfaAllow(true, Installer.InstalledExe);
                return null;
            }
            catch (Exception e) { return "FAIL|" + e.Message; }
        }

        /// <summary>Программы, которым разрешено менять защищённые папки; null и err при ошибке.</summary>
        public static List<string> CfaAllowed(out string err)
        {
            string o;
            return Defender.RunAdmin(out o, out err, "cfa-app", "list", "") ? ParseApps(o) : null;
        }

        public static List<string> ChangeCfaApp(bool add, string exePath, out string err)
        {
            string o;
            return Defender.RunAdmin(out o, out err, "cfa-app", add ? "add" : "remove", exePath) ? ParseApps(o) : null;
        }

        private static List<string> ParseApps(string o)
        {
            List<string> list = new List<string>();
            foreach (string ln in o.Split('\n')) if (ln.StartsWith("APP|")) list.Add(ln.Substring(4).TrimEnd('\r'));
            return list;
        }

        /// <summary>С правами администратора: список разрешённых программ (строки APP|путь).</summary>
        public static List<string> AdminCfaList()
        {
            return Defender.PrefList("ControlledFolderAccessAllowedApplications");
        }

        /// <summary>С правами администратора: разрешить или запретить программе менять защищённые папки.</summary>
        public static void AdminCfaAllow(bool allow, string exePath)
        {
            Defender.InvokePref(allow ? "Add" : "Remove", "ControlledFolderAccessAllowedApplications", new[] { exePath });
        }

        private static readonly string[] RunnableExts = { "exe", "dll", "scr", "com", "pif", "bat", "cmd", "ps1", "vbs", "vbe", "js", "jse", "wsf", "hta", "msi", "jar", "lnk", "sys" };
        private static readonly string[] Interpreters = { "cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe", "rundll32.exe", "regsvr32.exe", "svchost.exe", "explorer.exe", "msiexec.exe" };

        /// <summary>
        /// Почему исключение подозрительно (широкая маска или путь из временного каталога), или
        /// null. Пути режима установки (knownInstallPaths) подозрительными не считаются.
        /// </summary>
        public static string ExclReason(Excl x, ICollection<string> knownInstallPaths)
        {
            string v = (x.Value ?? "").Trim();
            if (x.Kind == "temp" || v == "") return null;
            if (x.Kind == "ext")
            {
                string e = v.TrimStart('*').TrimStart('.').ToLowerInvariant();
                if (e == "" || e == "*") return "исключены файлы любого типа";
                if (Array.IndexOf(RunnableExts, e) >= 0) return "исключены все файлы *." + e + " — так запускаются программы и скрипты";
                return null;
            }
            if (knownInstallPaths != null)
                foreach (string k in knownInstallPaths)
                    if (string.Equals(k.TrimEnd('\\', '/'), v.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return null;
            if (x.Kind == "proc")
            {
                if (v.IndexOfAny(new[] { '*', '?' }) >= 0) return "исключены процессы по широкой маске";
                if (Array.IndexOf(Interpreters, Path.GetFileName(v).ToLowerInvariant()) >= 0) return "исключена системная программа, через которую запускают команды";
                return TempReason(v);
            }
            string t = v.TrimEnd('\\', '/');
            if (t == "" || t == "*" || Regex.IsMatch(t, @"^[A-Za-z]:$") || Regex.IsMatch(t, @"^[A-Za-z]:\\\*(\.\*)?$")) return "исключён целый диск";
            if (v.IndexOfAny(new[] { '*', '?' }) >= 0 && Regex.IsMatch(v, @"^[A-Za-z]:\\[^\\]*[*?]")) return "широкая маска в корне диска";
            foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            {
                string sys = Environment.GetFolderPath(f).TrimEnd('\\', '/');
                if (sys != "" && string.Equals(sys, t, StringComparison.OrdinalIgnoreCase)) return "исключена целая системная папка";
            }
            return TempReason(v);
        }

        /// <summary>Почему путь — из временного каталога, загрузок или общей папки; null — не оттуда.</summary>
        public static string TempReason(string v)
        {
            string p = v.Replace('/', '\\').ToLowerInvariant() + "\\";
            string temp = Path.GetTempPath().Replace('/', '\\').TrimEnd('\\').ToLowerInvariant() + "\\";
            if (p.StartsWith(temp) || p.Contains("\\temp\\") || p.Contains("\\tmp\\")) return "путь из временного каталога — туда попадает всё скачанное и распакованное";
            if (p.Contains("\\downloads\\") || p.Contains("\\загрузки\\")) return "путь из папки загрузок";
            if (p.Contains("\\users\\public\\") || p.Contains("$recycle.bin")) return "путь из общей папки, куда может писать любая программа";
            return null;
        }
    }
}
