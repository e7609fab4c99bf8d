// STAND-IN for WMI (System.Management), compiled into non-Windows builds instead of the real
// assembly, whose every query throws NotImplementedException under Mono. Only the members the
// project calls. It answers simple WQL (SELECT list or * FROM class [WHERE p = 'v' | p IS [NOT]
// NULL [AND …]]) from JSON files of the stand-in machine (the current folder):
// WMI/<namespace, '\' as '_'>/<class>.json, each an array of objects with Windows' own property
// names (datetimes as DMTF strings). MSFT_MpPreference's Set, Add and Remove change those files;
// a Set of the Disable* switches also changes the status that follows them.
// An unknown namespace or class fails as WMI does.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace System.Management
{
    /// <summary>
    /// WmiStore reads and writes the JSON files. Load retries briefly while another process holds a
    /// file and returns rows keyed case-insensitively, with lists of strings as string[]. Save
    /// writes a temporary copy before replacing the file. The searcher parses the query with
    /// regular expressions, loads the whole class, keeps the rows that pass every AND-ed condition
    /// and copies only the selected columns into each result. ManagementClass checks the class and
    /// method, merges the parameters into the first MSFT_MpPreference row and saves it; after a Set
    /// it updates MSFT_MpComputerStatus through the same store.
    /// </summary>
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ObjectGetOptions { }
    public class InvokeMethodOptions { }

    /// <summary>The stand-in machine's WMI data: one JSON file per namespace and class.</summary>
    public static class WmiStore
    {
        private static readonly object sync = new object();

        public static string Dir(string ns) { return Path.Combine("WMI", ns.Trim('\\').Replace('\\', '_')); }

        private static string FileOf(string ns, string cls)
        {
            if (!Directory.Exists(Dir(ns))) throw new ManagementException("Invalid namespace");
            string f = Path.Combine(Dir(ns), cls + ".json");
            if (!File.Exists(f)) throw new ManagementException("Invalid class");
            return f;
        }

        public static List<Dictionary<string, object>> Load(string ns, string cls)
        {
            string f = FileOf(ns, cls);
            lock (sync)
                for (int i = 0; ; i++)
                    try
                    {
                        object[] rows = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(f, Encoding.UTF8)) as object[];
                        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                        if (rows != null) foreach (object r in rows) list.Add(Typed((Dictionary<string, object>)r));
                        return list;
                    }
                    catch (IOException) { if (i > 20) throw; Thread.Sleep(50); }   // another process is writing it
        }

        public static void Save(string ns, string cls, List<Dictionary<string, object>> rows)
        {
            string f = FileOf(ns, cls), tmp = f + "." + Guid.NewGuid().ToString("N") + ".tmp";
            lock (sync)
            {
                File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(rows), new UTF8Encoding(false));
                File.Copy(tmp, f, true);
                File.Delete(tmp);
            }
        }

        // JSON arrays come back as object[]; WMI gives typed arrays (string[] for the lists here).
        private static Dictionary<string, object> Typed(Dictionary<string, object> row)
        {
            Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, object> kv in row)
            {
                object[] arr = kv.Value as object[];
                if (arr != null && Array.TrueForAll(arr, delegate(object o) { return o is string; })) d[kv.Key] = Array.ConvertAll(arr, delegate(object o) { return (string)o; });
                else d[kv.Key] = kv.Value;
            }
            return d;
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Props;
        internal ManagementBaseObject(Dictionary<string, object> props) { Props = props; }

        public object this[string name]
        {
            get
            {
                object v;
                if (!Props.TryGetValue(name, out v) && !Props.ContainsKey(name)) throw new ManagementException("Not found");
                return v;
            }
            set { Props[name] = value; }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> props) : base(props) { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string scope, query;

        public ManagementObjectSearcher(string query) : this(@"root\cimv2", query) { }
        public ManagementObjectSearcher(string scope, string query) { this.scope = scope; this.query = query; }

        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) throw new ManagementException("Invalid query");
            string[] conds = m.Groups[3].Success ? Regex.Split(m.Groups[3].Value, @"\s+AND\s+", RegexOptions.IgnoreCase) : new string[0];
            List<string> cols = m.Groups[1].Value.Trim() == "*" ? null : new List<string>(Regex.Split(m.Groups[1].Value.Trim(), @"\s*,\s*"));
            List<ManagementObject> found = new List<ManagementObject>();
            foreach (Dictionary<string, object> row in WmiStore.Load(scope, m.Groups[2].Value))
            {
                if (!Array.TrueForAll(conds, delegate(string c) { return Holds(row, c); })) continue;
                Dictionary<string, object> props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, object> kv in row)
                    if (cols == null || cols.Exists(delegate(string c) { return string.Equals(c, kv.Key, StringComparison.OrdinalIgnoreCase); })) props[kv.Key] = kv.Value;
                found.Add(new ManagementObject(props));
            }
            return new ManagementObjectCollection(found);
        }

        private static bool Holds(Dictionary<string, object> row, string cond)
        {
            object v;
            Match n = Regex.Match(cond, @"^\s*(\w+)\s+IS\s+(NOT\s+)?NULL\s*$", RegexOptions.IgnoreCase);
            if (n.Success) return (row.TryGetValue(n.Groups[1].Value, out v) && v != null) == n.Groups[2].Success;
            Match e = Regex.Match(cond, @"^\s*(\w+)\s*=\s*(?:'((?:[^']|'')*)'|""([^""]*)""|(\S+))\s*$");
            if (!e.Success) throw new ManagementException("Invalid query");
            string want = e.Groups[2].Success ? e.Groups[2].Value.Replace("''", "'") : e.Groups[3].Success ? e.Groups[3].Value : e.Groups[4].Value;
            return row.TryGetValue(e.Groups[1].Value, out v) && v != null && string.Equals(Convert.ToString(v, Globalization.CultureInfo.InvariantCulture), want, StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose() { }
    }

    /// <summary>A class with static methods; only MSFT_MpPreference's Set, Add and Remove.</summary>
    public class ManagementClass : IDisposable
    {
        private readonly string scope, cls;

        public ManagementClass(string scope, string path, ObjectGetOptions options) { this.scope = scope; cls = path; }

        public ManagementBaseObject GetMethodParameters(string method)
        {
            WmiStore.Load(scope, cls);
            if (cls != "MSFT_MpPreference" || (method != "Set" && method != "Add" && method != "Remove")) throw new ManagementException("Method not found");
            // The parameter object starts empty and accepts any name, unlike WMI, whose parameter
            // object holds only the method's declared parameters; InvokeMethod then stores
            // whatever was set.
            return new ManagementBaseObject(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        }

        public ManagementBaseObject InvokeMethod(string method, ManagementBaseObject inParams, InvokeMethodOptions options)
        {
            GetMethodParameters(method);
            List<Dictionary<string, object>> rows = WmiStore.Load(scope, cls);
            Dictionary<string, object> pref = rows[0];
            foreach (KeyValuePair<string, object> kv in inParams.Props)
            {
                if (kv.Value == null) continue;
                if (method == "Set") { pref[kv.Key] = kv.Value; continue; }
                object cur;
                List<string> list = new List<string>(pref.TryGetValue(kv.Key, out cur) && cur is string[] ? (string[])cur : new string[0]);
                foreach (string s in kv.Value is string[] ? (string[])kv.Value : new[] { Convert.ToString(kv.Value) })
                {
                    list.RemoveAll(delegate(string x) { return string.Equals(x, s, StringComparison.OrdinalIgnoreCase); });
                    if (method == "Add") list.Add(s);
                }
                pref[kv.Key] = list.Count > 0 ? list.ToArray() : null;
            }
            WmiStore.Save(scope, cls, rows);
            if (method == "Set") StatusFollows(inParams.Props);
            Dictionary<string, object> res = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            res["ReturnValue"] = 0u;
            return new ManagementBaseObject(res);
        }

        // Defender's status follows its preferences: the parts of MSFT_MpComputerStatus the program reads.
        private void StatusFollows(Dictionary<string, object> set)
        {
            string[,] map = { { "DisableRealtimeMonitoring", "RealTimeProtectionEnabled" }, { "DisableBehaviorMonitoring", "BehaviorMonitorEnabled" }, { "DisableIOAVProtection", "IoavProtectionEnabled" } };
            List<Dictionary<string, object>> status = WmiStore.Load(scope, "MSFT_MpComputerStatus");
            for (int i = 0; i < map.GetLength(0); i++)
                if (set.ContainsKey(map[i, 0]) && set[map[i, 0]] != null) status[0][map[i, 1]] = !Convert.ToBoolean(set[map[i, 0]]);
            WmiStore.Save(scope, "MSFT_MpComputerStatus", status);
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>DMTF "yyyyMMddHHmmss.ffffff+UUU" (UUU = minutes from UTC) to local time.</summary>
        public static DateTime ToDateTime(string dmtf)
        {
            Match m = Regex.Match(dmtf ?? "", @"^(\d{14})\.(\d{6})([+-])(\d{3})$");
            if (!m.Success) throw new ArgumentOutOfRangeException("dmtf");
            DateTime t = DateTime.ParseExact(m.Groups[1].Value, "yyyyMMddHHmmss", Globalization.CultureInfo.InvariantCulture).AddTicks(long.Parse(m.Groups[2].Value) * 10);
            int off = int.Parse(m.Groups[4].Value) * (m.Groups[3].Value == "-" ? -1 : 1);
            return DateTime.SpecifyKind(t.AddMinutes(-off), DateTimeKind.Utc).ToLocalTime();
        }

        public static string ToDmtfDateTime(DateTime t)
        {
            // The real converter writes local time with the local offset in minutes; this one
            // always writes UTC with +000, which is the same instant, so 12:00 local at UTC+1 is
            // written as 11:00 with +000.
            return t.ToUniversalTime().ToString("yyyyMMddHHmmss.ffffff", Globalization.CultureInfo.InvariantCulture) + "+000";
        }
    }
}
