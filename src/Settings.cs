using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Vallalin
{
    /// <summary>
    /// Per-user key/value settings in a JSON file under the user's application data. Each
    /// instance reads the file when made; every Set writes it at once, so values survive a
    /// restart and other processes (the watchdog start) read what the running copy wrote.
    /// </summary>
    public class Settings
    {
        private static readonly object fileLock = new object();
        private readonly Dictionary<string, string> values;

        /// <summary>Папка настроек; там же errors.log. Удаляется при удалении программы.</summary>
        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vallalin"); }
        }

        private static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }

        public Settings()
        {
            values = new Dictionary<string, string>();
            try
            {
                lock (fileLock)
                    if (File.Exists(FilePath))
                    {
                        Dictionary<string, string> d = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath, Encoding.UTF8));
                        if (d != null) values = d;
                    }
            }
            catch (Exception e) { Installer.LogError(e); }   // испорченный файл — начинаем с умолчаний
        }

        public string Get(string key, string def)
        {
            lock (values)
            {
                string v;
                return values.TryGetValue(key, out v) && v != null ? v : def;
            }
        }

        public bool GetB(string key, bool def)
        {
            string v = Get(key, null);
            return v == null ? def : v == "1";
        }

        public int GetI(string key, int def)
        {
            int n;
            return int.TryParse(Get(key, null), out n) ? n : def;
        }

        public void Set(string key, bool value) { Set(key, value ? "1" : "0"); }

        public void Set(string key, string value)
        {
            string json;
            lock (values)
            {
                values[key] = value ?? "";
                json = new JavaScriptSerializer().Serialize(values);
            }
            try
            {
                lock (fileLock)
                {
                    Directory.CreateDirectory(Dir);
                    // Written beside and then swapped in, so a crash never leaves half a file.
                    string tmp = FilePath + ".tmp";
                    File.WriteAllText(tmp, json, Encoding.UTF8);
                    if (File.Exists(FilePath)) File.Delete(FilePath);
                    File.Move(tmp, FilePath);
                }
            }
            catch (Exception e) { Installer.LogError(e); }
        }
    }
}
