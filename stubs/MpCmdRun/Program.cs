// STAND-IN for Windows Defender's command-line tool MpCmdRun.exe, placed by stubs/run at
// "Windows Defender/MpCmdRun.exe" in the stand-in machine (the current folder), which is where
// %ProgramFiles%\Windows Defender\MpCmdRun.exe resolves under Mono. It is no antivirus: a file
// is a threat when it holds the EICAR test string. Only the options Vallalin passes:
//   -Scan -ScanType 1|2|3 [-File <path>]   quick (Desktop, Downloads, temp), full (home), custom;
//                                          excluded paths and extensions are skipped
//   -Cancel                                stops a running scan
//   -SignatureUpdate                       fails with an HRESULT while the file "offline" exists
//   -Restore -ListAll | -Restore -Name <threat> [-FilePath <path>]
// State lives in the stand-in machine: WMI/ (through the WMI stand-in's store), Quarantine/,
// EventLog/ (the event-log stand-in's files) and, for restored files, Defender's registry key
// Exclusions\TemporaryPaths (emulated by Mono).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// Main acts on the first of -Scan, -Cancel, -SignatureUpdate and -Restore that it finds, in that
/// order, and turns any exception into exit code 2. A scan loads the exclusions once and walks each
/// root depth-first, checking the cancel flag as it goes. Only after the walk does it quarantine
/// the hits. Each hit is inverted into Quarantine/, listed in index.json, merged into
/// MSFT_MpThreat, added as an MSFT_MpThreatDetection and logged as two events. Restore undoes this
/// from the index, changes the matching detections' status and adds a temporary-path exclusion that
/// LoadExclusions reads on later scans.
/// </summary>
static class MpCmdRun
{
    const string NS = @"root\Microsoft\Windows\Defender";
    const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    const string EicarName = "Virus:DOS/EICAR_Test_File";
    const long EicarId = 2147519003;
    static readonly string CancelFlag = Path.Combine("Windows Defender", "cancel");
    static readonly string Index = Path.Combine("Quarantine", "index.json");

    static int Main(string[] args)
    {
        List<string> a = new List<string>(args);
        try
        {
            if (a.Contains("-Scan")) return Scan(Arg(a, "-ScanType") ?? "1", Arg(a, "-File"));
            // Unlike the real tool, which tells the running scan to stop, -Cancel here only writes
            // a flag file. Walk checks that file before each entry. A flag left when no scan is
            // running is deleted when the next scan starts, so it cancels nothing.
            if (a.Contains("-Cancel")) { File.WriteAllText(CancelFlag, ""); Console.WriteLine("Scan cancellation requested."); return 0; }
            if (a.Contains("-SignatureUpdate")) return Update();
            if (a.Contains("-Restore")) return a.Contains("-ListAll") ? List() : Restore(Arg(a, "-Name"), Arg(a, "-FilePath"));
        }
        catch (Exception e) { Console.WriteLine("ERROR: " + e.Message); return 2; }
        Console.WriteLine("Usage: MpCmdRun.exe -Scan -ScanType 1|2|3 [-File path] | -Cancel | -SignatureUpdate | -Restore -ListAll | -Restore -Name threat [-FilePath path]");
        return 1;
    }

    static string Arg(List<string> a, string name)
    {
        int i = a.FindIndex(delegate(string s) { return string.Equals(s, name, StringComparison.OrdinalIgnoreCase); });
        return i >= 0 && i + 1 < a.Count ? a[i + 1] : null;
    }

    static string Dmtf(DateTime t) { return ManagementDateTimeConverter.ToDmtfDateTime(t); }

    // ---- scans ----
    static int Scan(string type, string file)
    {
        if (File.Exists(CancelFlag)) File.Delete(CancelFlag);
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        List<string> roots = new List<string>();
        if (type == "3") { if (file == null) { Console.WriteLine("ERROR: -File is required with -ScanType 3"); return 2; } roots.Add(file); }
        else if (type == "2") roots.Add(home);
        else roots.AddRange(new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.Combine(home, "Downloads"), Path.GetTempPath() });
        Console.WriteLine("Scan starting...");
        List<string> hits = new List<string>();
        LoadExclusions();
        foreach (string r in roots)
            if (!Walk(r, hits)) { Console.WriteLine("Scan was cancelled."); return 1; }
        foreach (string f in hits) Quarantine(f);
        List<Dictionary<string, object>> st = WmiStore.Load(NS, "MSFT_MpComputerStatus");
        st[0][type == "2" ? "FullScanEndTime" : "QuickScanEndTime"] = Dmtf(DateTime.Now);
        if (type != "3") WmiStore.Save(NS, "MSFT_MpComputerStatus", st);
        Console.WriteLine("Scan finished.");
        foreach (string r in roots)
            Console.WriteLine("Scanning " + r + (hits.Count > 0 ? " found " + hits.Count + " threats." : " found no threats."));
        if (hits.Count > 0) { Console.WriteLine("Cleaning started..."); Console.WriteLine("Cleaning finished."); }
        return hits.Count > 0 ? 2 : 0;
    }

    static bool Walk(string path, List<string> hits)
    {
        if (File.Exists(CancelFlag)) { File.Delete(CancelFlag); return false; }
        if (Excluded(path)) return true;
        try
        {
            if (File.Exists(path))
            {
                FileInfo fi = new FileInfo(path);
                if (fi.Length <= 1024 * 1024 && Encoding.ASCII.GetString(File.ReadAllBytes(path)).Contains(Eicar)) hits.Add(Path.GetFullPath(path));
                return true;
            }
            if (!Directory.Exists(path) || (new DirectoryInfo(path).Attributes & FileAttributes.ReparsePoint) != 0) return true;
            foreach (string f in Directory.GetFileSystemEntries(path))
                if (!Walk(f, hits)) return false;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return true;
    }

    // Defender skips excluded paths (a folder with all it holds) and extensions, and the files a
    // restore left unscanned for a while.
    static readonly List<string> exPaths = new List<string>(), exExts = new List<string>();

    static void LoadExclusions()
    {
        Dictionary<string, object> pref = WmiStore.Load(NS, "MSFT_MpPreference")[0];
        object v;
        if (pref.TryGetValue("ExclusionPath", out v) && v is string[]) foreach (string p in (string[])v) exPaths.Add(Path.GetFullPath(p).TrimEnd('/', '\\'));
        if (pref.TryGetValue("ExclusionExtension", out v) && v is string[]) foreach (string e in (string[])v) exExts.Add(e.TrimStart('.', '*').ToLowerInvariant());
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Exclusions\TemporaryPaths"))
            if (k != null) foreach (string p in k.GetValueNames()) exPaths.Add(Path.GetFullPath(p));
    }

    static bool Excluded(string path)
    {
        string full = Path.GetFullPath(path);
        foreach (string p in exPaths)
            if (string.Equals(full, p, StringComparison.OrdinalIgnoreCase) || full.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
        return File.Exists(full) && exExts.Contains(Path.GetExtension(full).TrimStart('.').ToLowerInvariant());
    }

    static void Quarantine(string file)
    {
        DateTime now = DateTime.Now;
        Directory.CreateDirectory("Quarantine");
        string stored = Guid.NewGuid().ToString("N");
        // Kept inverted, as Defender keeps quarantined files unreadable, so no scan finds them again.
        byte[] data = File.ReadAllBytes(file);
        for (int i = 0; i < data.Length; i++) data[i] ^= 0xFF;
        File.WriteAllBytes(Path.Combine("Quarantine", stored), data);
        File.Delete(file);
        List<Dictionary<string, object>> idx = LoadIndex();
        idx.Add(new Dictionary<string, object> { { "ThreatName", EicarName }, { "ThreatID", EicarId }, { "Path", file }, { "Time", now.ToUniversalTime().ToString("o") }, { "Stored", stored } });
        SaveIndex(idx);

        string res = "file:_" + file;
        List<Dictionary<string, object>> threats = WmiStore.Load(NS, "MSFT_MpThreat");
        Dictionary<string, object> t = threats.Find(delegate(Dictionary<string, object> x) { return Convert.ToInt64(x["ThreatID"]) == EicarId; });
        if (t == null) threats.Add(t = new Dictionary<string, object> { { "ThreatID", EicarId }, { "ThreatName", EicarName }, { "SeverityID", 5 }, { "Resources", new string[0] } });
        List<string> rs = new List<string>((string[])t["Resources"] ?? new string[0]);
        if (!rs.Contains(res)) rs.Add(res);
        t["Resources"] = rs.ToArray();
        WmiStore.Save(NS, "MSFT_MpThreat", threats);

        List<Dictionary<string, object>> dets = WmiStore.Load(NS, "MSFT_MpThreatDetection");
        dets.Add(new Dictionary<string, object> {
            { "ThreatID", EicarId }, { "ThreatStatusID", 3 }, { "ActionSuccess", true }, { "InitialDetectionTime", Dmtf(now) },
            { "LastThreatStatusChangeTime", Dmtf(now) }, { "Resources", new[] { res } }, { "ProcessName", "Unknown" } });
        WmiStore.Save(NS, "MSFT_MpThreatDetection", dets);

        Event(1116, now, file, "Не применимо");
        Event(1117, now, file, "Карантин");
    }

    static void Event(int id, DateTime t, string file, string action)
    {
        Directory.CreateDirectory("EventLog");
        string x = "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='Microsoft-Windows-Windows Defender'/>"
            + "<EventID>" + id + "</EventID><TimeCreated SystemTime='" + t.ToUniversalTime().ToString("o") + "'/></System><EventData>"
            + "<Data Name='Threat ID'>" + EicarId + "</Data><Data Name='Threat Name'>" + Esc(EicarName) + "</Data><Data Name='Severity Name'>Severe</Data>"
            + "<Data Name='Path'>file:_" + Esc(file) + "</Data><Data Name='Process Name'>Unknown</Data><Data Name='Action Name'>" + Esc(action) + "</Data></EventData></Event>";
        File.AppendAllText(Path.Combine("EventLog", "Microsoft-Windows-Windows Defender%4Operational.xml"), x + "\n", new UTF8Encoding(false));
    }

    static string Esc(string s) { return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;"); }

    // ---- signatures ----
    static int Update()
    {
        Console.WriteLine("Signature update started . . .");
        if (File.Exists("offline")) { Console.WriteLine("ERROR: Signature Update failed with hr: 0x8024402c"); return 2; }
        List<Dictionary<string, object>> st = WmiStore.Load(NS, "MSFT_MpComputerStatus");
        Dictionary<string, object> s = st[0];
        string[] v = Convert.ToString(s["AntivirusSignatureVersion"]).Split('.');
        v[2] = (int.Parse(v[2]) + 1).ToString(CultureInfo.InvariantCulture);
        string ver = string.Join(".", v);
        s["AntivirusSignatureVersion"] = ver;
        s["AntivirusSignatureLastUpdated"] = Dmtf(DateTime.Now);
        s["AntivirusSignatureAge"] = 0;
        WmiStore.Save(NS, "MSFT_MpComputerStatus", st);
        Console.WriteLine("AntiVirus Signature Version: " + ver);
        Console.WriteLine("Signature update finished.");
        return 0;
    }

    // ---- quarantine ----
    static List<Dictionary<string, object>> LoadIndex()
    {
        List<Dictionary<string, object>> l = new List<Dictionary<string, object>>();
        if (File.Exists(Index))
            foreach (object o in (object[])new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Index, Encoding.UTF8))) l.Add((Dictionary<string, object>)o);
        return l;
    }

    static void SaveIndex(List<Dictionary<string, object>> l)
    {
        Directory.CreateDirectory("Quarantine");
        File.WriteAllText(Index, new JavaScriptSerializer().Serialize(l), new UTF8Encoding(false));
    }

    static int List()
    {
        List<Dictionary<string, object>> idx = LoadIndex();
        if (idx.Count == 0) { Console.WriteLine("No items found in quarantine."); return 0; }
        Console.WriteLine("The following items are quarantined:");
        foreach (IGrouping g in Groups(idx))
        {
            Console.WriteLine();
            Console.WriteLine("ThreatName = " + g.Name);
            foreach (Dictionary<string, object> e in g.Items)
                Console.WriteLine("      file:" + e["Path"] + " quarantined at " + DateTime.Parse((string)e["Time"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime().ToString("M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture) + " (UTC)");
        }
        return 0;
    }

    class IGrouping { public string Name; public List<Dictionary<string, object>> Items = new List<Dictionary<string, object>>(); }

    static List<IGrouping> Groups(List<Dictionary<string, object>> idx)
    {
        List<IGrouping> gs = new List<IGrouping>();
        foreach (Dictionary<string, object> e in idx)
        {
            IGrouping g = gs.Find(delegate(IGrouping x) { return x.Name == (string)e["ThreatName"]; });
            if (g == null) gs.Add(g = new IGrouping { Name = (string)e["ThreatName"] });
            g.Items.Add(e);
        }
        return gs;
    }

    static int Restore(string name, string path)
    {
        List<Dictionary<string, object>> idx = LoadIndex();
        List<Dictionary<string, object>> hit = idx.FindAll(delegate(Dictionary<string, object> e) {
            return string.Equals((string)e["ThreatName"], name, StringComparison.OrdinalIgnoreCase)
                && (path == null || string.Equals((string)e["Path"], path, StringComparison.OrdinalIgnoreCase));
        });
        if (hit.Count == 0) { Console.WriteLine("ERROR: No quarantined items were found for " + name); return 2; }
        Console.WriteLine("Restoring the following quarantined items to their original location:");
        Console.WriteLine("ThreatName = " + name);
        List<Dictionary<string, object>> dets = WmiStore.Load(NS, "MSFT_MpThreatDetection");
        foreach (Dictionary<string, object> e in hit)
        {
            string file = (string)e["Path"], stored = Path.Combine("Quarantine", (string)e["Stored"]);
            byte[] data = File.ReadAllBytes(stored);
            for (int i = 0; i < data.Length; i++) data[i] ^= 0xFF;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
            File.Delete(stored);
            idx.Remove(e);
            Console.WriteLine("      file:" + file);
            foreach (Dictionary<string, object> d in dets)
                if (Convert.ToInt32(d["ThreatStatusID"]) == 3 && Array.IndexOf((string[])d["Resources"], "file:_" + file) >= 0)
                { d["ThreatStatusID"] = 5; d["LastThreatStatusChangeTime"] = Dmtf(DateTime.Now); }
            // Windows leaves a restored file unscanned for a while: a temporary exclusion.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows Defender\Exclusions\TemporaryPaths"))
                k.SetValue(file, 0, RegistryValueKind.DWord);
        }
        SaveIndex(idx);
        WmiStore.Save(NS, "MSFT_MpThreatDetection", dets);
        return 0;
    }
}
