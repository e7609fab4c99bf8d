using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Vallalin
{
    // Защита от нежелательных программ и шифровальщиков, и проверка исключений на подозрительность.
    internal static class Guard
    {
        public static int Pua { get { return -1; } } // placeholder
        public static int Cfa { get { return -1; } } // placeholder
        public static string ApplyPrefs(Dictionary<string, string> prefs) { return "недоступно"; } // placeholder
        public static List<string> CfaAllowed(out string err) { err = "недоступно"; return null; } // placeholder
        public static List<string> ChangeCfaApp(bool add, string exePath, out string err) { err = "недоступно"; return null; } // placeholder
        public static void AdminCfaAllow(bool allow, string exePath) { } // placeholder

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

        private static string TempReason(string v)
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
