extern alias web;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vallalin.Tests
{
    /// <summary>
    /// A fresh stand-in machine for one test class: its own folder as the current directory and
    /// its own user folders, so tests never touch the real settings of whoever runs them.
    /// </summary>
    public static class Machine
    {
        public static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "machine-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        static Machine()
        {
            // The stand-in machine's seed, as stubs/run lays it out.
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "Vallalin.sln"))) repo = Path.GetDirectoryName(repo);
            Copy(Path.Combine(repo, "stubs", "machine"), Root);
            foreach (string f in Directory.GetFiles(Path.Combine(Root, "WMI"), "*.json", SearchOption.AllDirectories))
                File.WriteAllText(f, File.ReadAllText(f).Replace("@2DAYS", Dmtf(-2)).Replace("@1DAY", Dmtf(-1)));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MpCmdRun.exe"), Path.Combine(Root, "Windows Defender", "MpCmdRun.exe"), true);
            // The web stand-in, as stubs/run starts it, on a free local port.
            System.Net.Sockets.TcpListener free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Web = web::WebStandIn.Start(port, Path.Combine(Root, "web"));
            for (int i = 0; i < 4; i++) File.AppendAllText(Path.Combine(Root, "web", "vt-keys.txt"), Key(i) + "\n");
            Environment.SetEnvironmentVariable("VALLALIN_VT_API", Web + "vt/api/v3/");
            Environment.SetEnvironmentVariable("VALLALIN_UPDATE_URL", Web + "update/");
            Environment.SetEnvironmentVariable("VALLALIN_GITHUB_API", Web + "github/");
            // Restored files leave temporary exclusions in the machine-wide emulated registry.
            AppDomain.CurrentDomain.ProcessExit += delegate
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Exclusions\TemporaryPaths", true))
                    if (k != null) foreach (string n in k.GetValueNames()) if (n.StartsWith(Root)) k.DeleteValue(n, false);
            };
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "home", "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "home", "config"));
            Environment.CurrentDirectory = Root;
        }

        public static readonly string Web;
        public const string VtKey = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        /// <summary>More keys the VirusTotal stand-in knows, one a test, each with its own rate.</summary>
        public static string Key(int i) { return new string((char)('a' + i), 64); }

        public static void Use() { }

        private static string Dmtf(int days) { return DateTime.UtcNow.AddDays(days).ToString("yyyyMMddHHmmss") + ".000000+000"; }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        private static string Repo
        {
            get
            {
                string r = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(r, "Vallalin.sln"))) r = Path.GetDirectoryName(r);
                return r;
            }
        }

        /// <summary>Lays out the Sandboxie-Plus stand-in as stubs/run does with VALLALIN_SANDBOXIE=1.</summary>
        public static void InstallSandboxie()
        {
            string from = Path.Combine(Repo, "stubs", "Sandboxie", "bin", AppDomain.CurrentDomain.BaseDirectory.Contains("Release") ? "Release" : "Debug", "net48");
            string to = Path.Combine(Root, "Sandboxie-Plus");
            Directory.CreateDirectory(to);
            foreach (string n in new[] { "Start", "SbieIni", "SandMan", "unins000" }) File.Copy(Path.Combine(from, "Start.exe"), Path.Combine(to, n + ".exe"), true);
            File.Copy(Path.Combine(from, "SbieDll.dll"), Path.Combine(to, "SbieDll.dll"), true);
        }

        /// <summary>A folder of the stand-in machine with an EICAR test file and a clean file.</summary>
        public static string InfectedFolder(string name)
        {
            string d = Path.Combine(Root, name);
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, "eicar.com"), Eicar);
            File.WriteAllText(Path.Combine(d, "clean.txt"), "hello");
            return d;
        }

        /// <summary>Changes one property of a stand-in WMI class (the first object).</summary>
        public static void SetWmi(string ns, string cls, string prop, string json)
        {
            string f = Path.Combine(Root, "WMI", ns, cls + ".json");
            string s = File.ReadAllText(f);
            s = System.Text.RegularExpressions.Regex.Replace(s, "\"" + prop + "\":(\"[^\"]*\"|[^,}]*)", "\"" + prop + "\":" + json);
            File.WriteAllText(f, s);
        }

        /// <summary>Pumps the UI thread's messages until the condition holds (at most 30 s).</summary>
        public static bool Pump(Func<bool> until)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!until() && DateTime.Now < end) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(20); }
            return until();
        }

        /// <summary>Private members of the program, read as the program itself reads them.</summary>
        public static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        public static object Call(object o, string method, params object[] args)
        {
            Type t = o as Type ?? o.GetType();
            MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return m.Invoke(o is Type ? null : o, args);
        }

        /// <summary>Runs an action that asks a question, answering «Да» as the user would (Mono's button sets no DialogResult).</summary>
        public static void AnswerYes(Action asks)
        {
            using (System.Windows.Forms.Timer yes = new System.Windows.Forms.Timer { Interval = 100 })
            {
                yes.Tick += delegate
                {
                    foreach (System.Windows.Forms.Form d in System.Windows.Forms.Application.OpenForms)
                        foreach (System.Windows.Forms.Control c in d.Controls)
                        {
                            System.Windows.Forms.Button b = c as System.Windows.Forms.Button;
                            if (b != null && (b.DialogResult == System.Windows.Forms.DialogResult.Yes || b.Text.Replace("&", "") == "Yes")) { b.PerformClick(); return; }
                        }
                };
                yes.Start();
                asks();
            }
        }

        /// <summary>Runs a test on the main window, shown on the UI thread as the program shows it.</summary>
        public static void WithForm(Action<MainForm> test)
        {
            Ui(delegate
            {
                using (MainForm f = new MainForm())
                {
                    f.Show();
                    test(f);
                }
            });
        }

        /// <summary>Runs UI code on its own STA thread, as the program's message loop would.</summary>
        public static void Ui(Action a)
        {
            Exception err = null;
            Thread t = new Thread(delegate() { try { a(); } catch (Exception e) { err = e; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (err != null) throw new Exception("UI thread failed", err);
        }
    }
}
