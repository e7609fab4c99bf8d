/*
 * Gathers startup entries from the Run registry keys and the Startup folders into StartupItem
 * records. For each entry it reads the on/off state from the matching StartupApproved key, finds
 * the publisher from the file's signature or version info, and grades it with Judge. List returns
 * the entries most suspicious first, then by name. SetEnabled writes the same StartupApproved
 * value: directly for per-user entries, and through Defender.RunAdmin for machine-wide ones, which
 * ends up in WriteApproved inside the elevated process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Vallalin
{
    /// <summary>Одна запись автозагрузки.</summary>
    public class StartupItem
    {
        public string Name = "";
        /// <summary>"" when the publisher is unknown.</summary>
        public string Publisher = "";
        public string Source = "";
        public bool Enabled = true;
        /// <summary>0 ordinary, 1 worth a look, 2 suspicious.</summary>
        public int Level;
        public string Reason = "";
        public string Command = "";
        /// <summary>The file the entry starts; it may not exist.</summary>
        public string File = "";
        /// <summary>A change needs administrator rights (machine-wide entries).</summary>
        public bool NeedAdmin;
        // Where Windows keeps this entry's on/off state (StartupApproved), as the task manager does.
        internal string ApprovedKey = "";
        /// <summary>
        /// For Run entries this is the registry value name. For Startup-folder entries it is the
        /// file name with its extension, such as "App.lnk".
        /// </summary>
        internal string ApprovedName = "";
    }

    /// <summary>
    /// Что запускается вместе с Windows: ключи Run пользователя и компьютера (и 32-битный),
    /// папки «Автозагрузка» пользователя и всех пользователей — с оценкой подозрительности.
    /// </summary>
    internal static class Autoruns
    {
        /// <summary>
        /// Both the user hive and the machine hive are read under this same path. The WOW6432Node
        /// path is read only on 64-bit systems.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Run32Key = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
        private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
        /// <summary>
        /// If an entry starts one of these programs, Judge never grades it below 1, and it looks at
        /// the whole command line instead of the file.
        /// </summary>
        private static readonly string[] Interpreters = { "cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe", "rundll32.exe", "regsvr32.exe" };
        /// <summary>
        /// Compared against the lowercase result of Path.GetExtension, so the leading dot is part
        /// of each entry.
        /// </summary>
        private static readonly string[] Scripts = { ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse", ".ps1", ".hta", ".wsf" };

        /// <summary>
        /// Uses the known folder when GetFolderPath returns one. Otherwise it builds the usual path
        /// by hand, for example ApplicationData\Microsoft\Windows\Start Menu\Programs\Startup.
        /// </summary>
        private static string StartupDir(Environment.SpecialFolder f, Environment.SpecialFolder root, string last)
        {
            string d = Environment.GetFolderPath(f);
            return d != "" ? d : Path.Combine(Environment.GetFolderPath(root), "Microsoft", "Windows", "Start Menu", "Programs", last);
        }

        public static List<StartupItem> List()
        {
            List<StartupItem> list = new List<StartupItem>();
            FromRun(list, Registry.CurrentUser, RunKey, "Реестр (пользователь)", "Run", false);
            FromRun(list, Registry.LocalMachine, RunKey, "Реестр (все пользователи)", "Run", true);
            // Entries from the 32-bit key have their on/off state under StartupApproved\Run32.
            if (Environment.Is64BitOperatingSystem) FromRun(list, Registry.LocalMachine, Run32Key, "Реестр (32-битные программы)", "Run32", true);
            FromFolder(list, StartupDir(Environment.SpecialFolder.Startup, Environment.SpecialFolder.ApplicationData, "Startup"), "Папка «Автозагрузка»", false);
            FromFolder(list, StartupDir(Environment.SpecialFolder.CommonStartup, Environment.SpecialFolder.CommonApplicationData, "StartUp"), "Папка «Автозагрузка» (все пользователи)", true);
            // Judge needs Publisher, which Make fills in, so grading runs only after every source
            // has been read.
            foreach (StartupItem it in list) Judge(it);
            list.Sort(delegate(StartupItem a, StartupItem b)
            {
                // Level 2 comes first, then 1, then 0; ties are ordered by name, ignoring case in
                // the current culture.
                int c = b.Level.CompareTo(a.Level);
                return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return list;
        }

        private static void FromRun(List<StartupItem> list, RegistryKey hive, string key, string source, string approved, bool machine)
        {
            using (RegistryKey k = hive.OpenSubKey(key))
            {
                if (k == null) return;
                foreach (string name in k.GetValueNames())
                {
                    // A non-string value becomes text through Convert.ToString. The unnamed
                    // default value and empty commands are skipped.
                    string cmd = Convert.ToString(k.GetValue(name)) ?? "";
                    if (name == "" || cmd == "") continue;
                    // The registry value name serves both as the displayed name and as the
                    // StartupApproved value name.
                    list.Add(Make(name, cmd, FileOf(cmd), source, hive, approved, name, machine));
                }
            }
        }

        private static void FromFolder(List<StartupItem> list, string dir, string source, bool machine)
        {
            if (!Directory.Exists(dir)) return;
            foreach (string f in Directory.GetFiles(dir))
            {
                // desktop.ini holds the folder's own display settings and is not a startup entry.
                if (Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                string target = f;
                if (f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    // The shortcut's target, through the shell; where the shell is missing the
                    // shortcut itself stands for it.
                    try
                    {
                        dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                        string t = sh.CreateShortcut(f).TargetPath;
                        if (!string.IsNullOrEmpty(t)) target = t;
                    }
                    catch { }
                }
                // For a resolved shortcut, the command becomes the quoted target so that FileOf
                // returns the full path even when it contains spaces. Otherwise the command is the
                // file itself. The entry's name drops the extension, but its StartupApproved value
                // name keeps it.
                list.Add(Make(Path.GetFileNameWithoutExtension(f), f == target ? f : "\"" + target + "\"", target, source, machine ? Registry.LocalMachine : Registry.CurrentUser, "StartupFolder", Path.GetFileName(f), machine));
            }
        }

        private static StartupItem Make(string name, string cmd, string file, string source, RegistryKey hive, string approved, string valueName, bool machine)
        {
            // ApprovedKey joins the StartupApproved root with Run, Run32 or StartupFolder.
            StartupItem it = new StartupItem { Name = name, Command = cmd, File = file, Source = source, NeedAdmin = machine, ApprovedKey = Approved + approved, ApprovedName = valueName };
            try
            {
                using (RegistryKey k = hive.OpenSubKey(it.ApprovedKey))
                {
                    // A missing key, a missing value or empty bytes all count as enabled. A read
                    // failure leaves Enabled at its default of true.
                    byte[] b = k == null ? null : k.GetValue(valueName) as byte[];
                    // Windows marks a disabled entry with an odd first byte (3), an enabled one with 2.
                    it.Enabled = b == null || b.Length == 0 || (b[0] & 1) == 0;
                }
            }
            catch { }
            it.Publisher = Publisher(file);
            return it;
        }

        /// <summary>Файл, который запускает команда: путь в кавычках или до «.exe», с раскрытыми переменными.</summary>
        public static string FileOf(string cmd)
        {
            // Environment variables are expanded first, then three rules are tried in order. A
            // leading quoted path wins. Otherwise it takes the shortest prefix ending in a known
            // extension followed by a space or the end, so C:\Program Files\App\app.exe /min gives
            // C:\Program Files\App\app.exe. Otherwise it takes everything before the first space.
            string c = Environment.ExpandEnvironmentVariables(cmd.Trim());
            Match q = Regex.Match(c, "^\"([^\"]+)\"");
            if (q.Success) return q.Groups[1].Value;
            Match e = Regex.Match(c, @"^(.+?\.(exe|com|bat|cmd|vbs|js|ps1|hta|scr))(\s|$)", RegexOptions.IgnoreCase);
            if (e.Success) return e.Groups[1].Value;
            int sp = c.IndexOf(' ');
            return sp > 0 ? c.Substring(0, sp) : c;
        }

        private static string Publisher(string file)
        {
            // The simple name in the signing certificate wins. An unsigned file throws in
            // CreateFromSignedFile, and the trimmed company name from the version info is used
            // instead. A missing file or any other failure gives "".
            if (!System.IO.File.Exists(file)) return "";
            try { return new X509Certificate2(X509Certificate.CreateFromSignedFile(file)).GetNameInfo(X509NameType.SimpleName, false) ?? ""; }
            catch { }
            try { return (FileVersionInfo.GetVersionInfo(file).CompanyName ?? "").Trim(); }
            catch { return ""; }
        }

        private static bool OddPlace(string path)
        {
            // The places Guard finds odd for exclusions, and programs' own data folders (not Windows').
            string p = path.Replace('/', '\\').ToLowerInvariant();
            // && binds tighter than ||, so the Microsoft-folder exception applies only to the
            // AppData\Roaming and ProgramData test, not to Guard.TempReason. For example,
            // C:\ProgramData\Microsoft\x.exe is not odd, but C:\ProgramData\Foo\x.exe is.
            return Guard.TempReason(path) != null || (p.Contains("\\appdata\\roaming\\") || p.Contains("\\programdata\\")) && !p.Contains("\\microsoft\\");
        }

        /// <summary>Оценка записи: 0 обычная, 1 стоит взглянуть, 2 подозрительная, и почему.</summary>
        public static void Judge(StartupItem it)
        {
            // The checks run in this order and the first match wins: interpreter, missing file,
            // script, odd place, unknown publisher, otherwise ordinary.
            string exe = Path.GetFileName(it.File).ToLowerInvariant();
            string ext = Path.GetExtension(it.File).ToLowerInvariant();
            bool exists = System.IO.File.Exists(it.File);
            if (Array.IndexOf(Interpreters, exe) >= 0)
            {
                // For interpreters the whole command line is examined. Level 2 is given when an
                // odd path appears anywhere in it, or it has an -e, -enc or -encodedcommand switch
                // followed by whitespace, a web address, or frombase64. A plain powershell.exe
                // call stays at 1.
                bool odd = OddPlace(it.Command) || Regex.IsMatch(it.Command, @"-e(nc|ncodedcommand)?\s|http[s]?://|frombase64", RegexOptions.IgnoreCase);
                it.Level = odd ? 2 : 1;
                it.Reason = odd ? "Через " + exe + " запускается команда из необычного места — так часто делают вирусы" : "Запускает команду через " + exe + " — проверьте, что это ваше";
            }
            else if (!exists) { it.Level = 1; it.Reason = "Файл не найден — скорее всего, запись осталась от удалённой программы"; }
            else if (Array.IndexOf(Scripts, ext) >= 0)
            {
                it.Level = OddPlace(it.File) ? 2 : 1;
                it.Reason = it.Level == 2 ? "Скрипт из временной папки или загрузок — так часто делают вирусы" : "Запускается скрипт — проверьте, что это ваше";
            }
            else if (OddPlace(it.File))
            {
                // A file in an odd place that still has a known publisher gets only level 1;
                // without a publisher it gets 2.
                it.Level = it.Publisher == "" ? 2 : 1;
                it.Reason = it.Publisher == "" ? "Программа без подписи из временной папки или загрузок — так часто делают вирусы" : "Программа запускается из временной папки или загрузок";
            }
            else if (it.Publisher == "") { it.Level = 1; it.Reason = "Издатель неизвестен"; }
            else { it.Level = 0; it.Reason = "Обычная запись, издатель: " + it.Publisher; }
        }

        /// <summary>Включает или отключает запись так же, как диспетчер задач Windows.</summary>
        public static bool SetEnabled(StartupItem it, bool enable, out string err)
        {
            err = null;
            // Per-user entries are written directly in this process. Machine-wide entries go
            // through the elevated "startup" verb, and that verb's output is not used.
            if (!it.NeedAdmin)
            {
                try { WriteApproved(Registry.CurrentUser, it.ApprovedKey, it.ApprovedName, enable); return true; }
                catch (Exception e) { err = e.Message; return false; }
            }
            string o;
            return Defender.RunAdmin(out o, out err, "startup", it.ApprovedKey, it.ApprovedName, enable ? "1" : "0");
        }

        /// <summary>Значение StartupApproved: 2 — включено, 3 и время отключения — отключено.</summary>
        public static void WriteApproved(RegistryKey hive, string key, string name, bool enable)
        {
            // The value is 12 bytes. Byte 0 is the state: 2 for enabled, 3 for disabled. When
            // disabling, bytes 4 to 11 hold the current UTC time as a FILETIME; when enabling they
            // stay zero. CreateSubKey creates the key if it is not there yet.
            byte[] b = new byte[12];
            b[0] = (byte)(enable ? 2 : 3);
            if (!enable) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(b, 4);
            using (RegistryKey k = hive.CreateSubKey(key)) k.SetValue(name, b, RegistryValueKind.Binary);
        }
    }
}
