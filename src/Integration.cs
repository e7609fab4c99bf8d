/*
 * Adds and removes per-user registry entries for autostart and for Explorer context-menu items.
 * Each verb is an array of key name, label, command-line argument and a folder flag. Set writes or
 * deletes the verb under every root from Roots, while Has checks only the first root. Refresh
 * rewrites the entries that already exist, so they point at the current executable path.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Vallalin
{
    /// <summary>
    /// Встраивание в Windows для текущего пользователя: автозапуск (ключ Run) и пункты меню
    /// файлов в Проводнике. Каждый пункт запускает этот exe с аргументом, который читает Program.
    /// </summary>
    internal static class Integration
    {
        /// <summary>
        /// Values under this key run when the user logs on.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "Vallalin";
        // [ключ глагола, подпись, аргумент, и для папок тоже]
        private static readonly string[] Scan = { "VallalinScan", "Проверить Дозором", "--scan", "1" };
        private static readonly string[] Vt = { "VallalinVT", "Проверить в VirusTotal", "--vt", "" };
        private static readonly string[] Sb = { "VallalinSandbox", "Запустить в песочнице", "--sandbox", "" };

        /// <summary>
        /// Every command line and icon value is built from this path, so rewriting an entry makes
        /// it follow the executable.
        /// </summary>
        private static string Exe { get { return Application.ExecutablePath; } }

        /// <summary>Запуск вместе с Windows — сразу в трей.</summary>
        public static bool AutoStart
        {
            get
            {
                // A missing key yields null, which reads as off.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue(RunValue) != null;
            }
            set
            {
                // DeleteValue with false does not throw when the value is already absent.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                    if (value) k.SetValue(RunValue, "\"" + Exe + "\" --tray");
                    else k.DeleteValue(RunValue, false);
            }
        }

        public static bool ContextMenu { get { return Has(Scan); } set { Set(Scan, value); } }
        public static bool VtMenu { get { return Has(Vt); } set { Set(Vt, value); } }
        public static bool SbMenu { get { return Has(Sb); } set { Set(Sb, value); } }

        /// <summary>Записи, которые уже есть, указывают на этот exe (его могли перенести или обновить).</summary>
        public static void Refresh()
        {
            // Setting true again rewrites the value with the current path, and entries that are
            // off stay off; each entry has its own try, so one failure does not stop the rest.
            try { if (AutoStart) AutoStart = true; } catch (Exception e) { Installer.LogError(e); }
            foreach (string[] verb in new[] { Scan, Vt, Sb })
                try { if (Has(verb)) Set(verb, true); } catch (Exception e) { Installer.LogError(e); }
        }

        private static string[] Roots(string[] verb)
        {
            // "1" adds the Directory root, so Scan gets two roots and the other two verbs get only
            // the file root.
            return verb[3] == "1" ? new[] { @"Software\Classes\*\shell\", @"Software\Classes\Directory\shell\" } : new[] { @"Software\Classes\*\shell\" };
        }

        private static bool Has(string[] verb)
        {
            // Only the file root is checked, so a verb counts as on once its file entry has a
            // command subkey.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Roots(verb)[0] + verb[0] + @"\command"))
                return k != null;
        }

        private static void Set(string[] verb, bool on)
        {
            foreach (string root in Roots(verb))
            {
                // Deleting the tree removes the command subkey as well, and false means a missing
                // key does not throw.
                if (!on) { Registry.CurrentUser.DeleteSubKeyTree(root + verb[0], false); continue; }
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(root + verb[0]))
                {
                    k.SetValue("MUIVerb", verb[1]);
                    k.SetValue("Icon", "\"" + Exe + "\",0");
                }
                using (RegistryKey c = Registry.CurrentUser.CreateSubKey(root + verb[0] + @"\command"))
                    c.SetValue("", "\"" + Exe + "\" " + verb[2] + " \"%1\"");
            }
        }
    }
}
