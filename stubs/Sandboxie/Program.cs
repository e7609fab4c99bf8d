// STAND-IN for Sandboxie-Plus, laid out by stubs/run (VALLALIN_SANDBOXIE=1) at Sandboxie-Plus/ in
// the stand-in machine. It isolates NOTHING: a program "in the sandbox" runs like any other. It
// only marks it as Sandboxie does, with a module named SbieDll.dll loaded into the process
// (LD_PRELOAD of an empty library), so that Vallalin's Sandbox.IsSandboxedPid sees it. One exe
// under the names the project calls:
//   Start.exe /box:DefaultBox <program>          start it marked (a path such as C:\… inside the box
//                                                folder is taken from there)
//   Start.exe /box:DefaultBox /terminate         stop every marked process
//   Start.exe /box:DefaultBox delete_sandbox_silent   empty the box folder
//   Start.exe /reload                            (nothing to reload)
//   SbieIni.exe set|delete <section> <key> [value]    edit Sandboxie.ini (UTF-16) in the machine folder
//   SandMan.exe                                  the manager: prints the version
//   unins000.exe                                 removes this folder
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

static class SandboxieStandIn
{
    static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    // The stand-in machine is the folder that holds Sandboxie-Plus/, whatever the working folder.
    static string Machine { get { return Path.GetDirectoryName(Dir.TrimEnd('/')); } }
    static string Ini { get { return Path.Combine(Machine, "Sandboxie.ini"); } }

    static int Main(string[] args)
    {
        string me = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]).ToLowerInvariant();
        try
        {
            if (me == "sbieini") return SbieIni(args);
            if (me == "sandman") { Console.WriteLine("Sandboxie-Plus stand-in " + typeof(SandboxieStandIn).Assembly.GetName().Version); return 0; }
            if (me.StartsWith("unins")) { Directory.Delete(Dir, true); return 0; }
            return Start(args);
        }
        catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
    }

    static int Start(string[] args)
    {
        List<string> a = args.Where(x => !x.StartsWith("/box:", StringComparison.OrdinalIgnoreCase)).ToList();
        if (a.Count == 0 || a[0] == "/reload") return 0;
        if (a[0] == "/terminate") { foreach (int pid in Marked()) try { Process.GetProcessById(pid).Kill(); } catch { } return 0; }
        if (a[0] == "delete_sandbox_silent")
        {
            string box = BoxRoot();
            if (Directory.Exists(box)) foreach (string e in Directory.GetFileSystemEntries(box)) { if (Directory.Exists(e)) Directory.Delete(e, true); else File.Delete(e); }
            return 0;
        }
        string path = a[0];
        // A Windows path names a file inside the box: drive\C\… under the box folder.
        Match m = Regex.Match(path, @"^([A-Za-z]):\\(.*)$");
        if (m.Success) path = Path.Combine(BoxRoot(), "drive", m.Groups[1].Value.ToUpperInvariant(), m.Groups[2].Value.Replace('\\', '/'));
        ProcessStartInfo psi = path.EndsWith(".sh") ? new ProcessStartInfo("/bin/sh", "\"" + path + "\"") : new ProcessStartInfo(path, string.Join(" ", a.Skip(1)));
        psi.UseShellExecute = false;
        psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Dir, "SbieDll.dll");
        Process.Start(psi);
        return 0;
    }

    // Processes with the marker module, read from /proc as Process.Modules does.
    static List<int> Marked()
    {
        List<int> ids = new List<int>();
        foreach (string d in Directory.GetDirectories("/proc"))
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(d), out pid)) continue;
            try { if (File.ReadAllText(Path.Combine(d, "maps")).Contains("/SbieDll.dll")) ids.Add(pid); } catch { }
        }
        return ids;
    }

    static string BoxRoot()
    {
        string root = @"Sandbox\%USER%\%SANDBOX%";
        if (File.Exists(Ini))
            foreach (string l in File.ReadAllLines(Ini, Encoding.Unicode))
                if (l.Trim().StartsWith("FileRootPath=", StringComparison.OrdinalIgnoreCase)) { root = l.Trim().Substring(13); break; }
        root = Regex.Replace(root.Replace(@"\??\", ""), "%SANDBOX%", "DefaultBox", RegexOptions.IgnoreCase);
        root = Regex.Replace(root, "%USER%", Environment.UserName, RegexOptions.IgnoreCase);
        return Path.GetFullPath(Path.Combine(Machine, root.Replace('\\', '/')));
    }

    static int SbieIni(string[] args)
    {
        if (args.Length < 3) return 1;
        string op = args[0], section = args[1], key = args[2], value = args.Length > 3 ? args[3] : "";
        List<string> lines = File.Exists(Ini) ? File.ReadAllLines(Ini, Encoding.Unicode).ToList() : new List<string>();
        int start = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
        if (start < 0) { if (op != "set") return 0; lines.Add("[" + section + "]"); start = lines.Count - 1; }
        int end = lines.FindIndex(start + 1, l => l.Trim().StartsWith("["));
        if (end < 0) end = lines.Count;
        Func<string, bool> isKey = l => l.Trim().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase);
        if (op == "delete")
        {
            for (int i = end - 1; i > start; i--)
                if (isKey(lines[i]) && (args.Length < 4 || lines[i].Trim().Substring(key.Length + 1) == value)) lines.RemoveAt(i);
        }
        else
        {
            int at = lines.FindIndex(start + 1, end - start - 1, l => isKey(l));
            if (at >= 0) lines[at] = key + "=" + value; else lines.Insert(end, key + "=" + value);
        }
        File.WriteAllLines(Ini, lines, Encoding.Unicode);
        return 0;
    }
}
