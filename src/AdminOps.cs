/*
 * Carries out the verbs that need administrator rights, in a process that already has them. Run
 * takes the command-line words and Dispatch chooses the action by the first word, passing on the
 * rest. Results are written to the given writer, either as plain text or as pipe-separated lines
 * (CLEAN|, EXCL|, APP|, WARN|) that the calling side parses. Any exception becomes err and a false
 * return. Quarantine work goes through MpCmdRun via Mp, and preferences and exclusions go through
 * Defender's WMI helpers. Pausing protection pairs the preference change with a scheduled resume
 * task, which ResumeIfPaused deletes again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Vallalin
{
    /// <summary>
    /// Служебный режим: действия, которым нужны права администратора. Defender.RunAdmin передаёт
    /// сюда глагол и аргументы; строки результата пишутся в out, ошибка — исключением.
    /// </summary>
    internal static class AdminOps
    {
        /// <summary>
        /// CreateResumeTask registers the task under this name and ResumeIfPaused deletes it, so
        /// both refer to the same task.
        /// </summary>
        public const string ResumeTask = "Vallalin_ResumeProtection";

        /// <summary>Выполняет глагол; false и err, если он не удался.</summary>
        public static bool Run(string[] args, TextWriter output, out string err)
        {
            err = null;
            try
            {
                // An empty argument list is turned into an exception here, so it reaches the
                // caller as err like any other failure.
                if (args.Length == 0) throw new Exception("не указано действие");
                Dispatch(args[0], Rest(args), output);
                return true;
            }
            catch (Exception e)
            {
                err = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Drops the first word by copying a[1..] into a new array. For example,
        /// {"excl","add","path","C:\x"} becomes {"add","path","C:\x"}.
        /// </summary>
        private static string[] Rest(string[] a)
        {
            string[] r = new string[a.Length - 1];
            Array.Copy(a, 1, r, 0, r.Length);
            return r;
        }

        /// <summary>
        /// A missing argument reads as "", so trailing optional arguments can be left off. The
        /// adblock verb parses its argument with int.Parse, so a missing number throws, and Run
        /// reports that as err.
        /// </summary>
        private static string Arg(string[] a, int i) { return i < a.Length ? a[i] : ""; }

        private static void Dispatch(string verb, string[] a, TextWriter o)
        {
            switch (verb)
            {
                case "adblock":
                    // AdBlock.AdminSet's text is passed back to the caller unchanged.
                    o.Write(AdBlock.AdminSet(int.Parse(Arg(a, 0))));
                    break;
                case "install":
                    Installer.AdminInstall(Arg(a, 0), Arg(a, 1));
                    // A third argument also installs the sandbox from that path, after the program
                    // itself has been installed.
                    if (Arg(a, 2) != "") Sandbox.AdminInstall(Arg(a, 2));
                    break;
                case "uninstall":
                    Installer.AdminUninstall(Arg(a, 0), Arg(a, 1) == "1");
                    break;
                case "clean":
                    CleanResult r = Cleaner.AdminClean(a);
                    // All of the cleaner's arguments are passed through, and its totals come back
                    // as one line, CLEAN|freed|deleted|skipped.
                    o.WriteLine("CLEAN|" + r.Freed + "|" + r.Deleted + "|" + r.Skipped);
                    break;
                case "sbie-motw":
                    Sandbox.AdminSetDownloadsBox(Arg(a, 0) == "on");
                    break;
                case "sbie-hide":
                    Sandbox.AdminHide();
                    break;
                case "sbie-install":
                    Sandbox.AdminInstall(Arg(a, 0));
                    break;
                case "def-repair":
                    o.Write(Repair.AdminRepair(Arg(a, 0) == "upd"));
                    break;
                case "quarantine":
                    o.Write(Mp("-Restore -ListAll"));
                    break;
                case "restore":
                    // Restores by threat name and, if a second argument is given, adds it as a
                    // path exclusion. It then prints the refreshed quarantine so the caller needs
                    // no second elevated call.
                    Mp("-Restore -Name " + Defender.QuoteArg(Arg(a, 0)));
                    if (Arg(a, 1) != "") Defender.WriteExclusion(true, "path", Arg(a, 1));
                    o.Write(Mp("-Restore -ListAll"));
                    break;
                case "excl-list":
                    PrintExcl(o);
                    break;
                case "excl":
                    Defender.WriteExclusion(Arg(a, 0) == "add", Arg(a, 1), Arg(a, 2));
                    PrintExcl(o);
                    break;
                case "pause":
                    // Real-time monitoring is switched off first. If the resume task cannot be
                    // created, only a WARN line is written, so the pause itself still counts as a
                    // success.
                    Defender.InvokePref("Set", "DisableRealtimeMonitoring", true);
                    // Without the task the program itself resumes protection when the time is up.
                    try { CreateResumeTask(Arg(a, 0)); }
                    catch (Exception e) { o.WriteLine("WARN|задача возобновления не создана: " + e.Message); }
                    break;
                case "resume":
                    ResumeIfPaused();
                    break;
                case "imode":
                    // The first argument is on or off, and every later argument is a path that is
                    // added to or removed from the exclusions.
                    foreach (string p in Rest(a)) Defender.WriteExclusion(Arg(a, 0) == "on", "path", p);
                    break;
                case "prefs":
                    // Each argument has the form name=value, and only "1" means true, so "x=0",
                    // "x=" and a bare "x" all set false. Any text Guard.AdminPref returns is
                    // written out as it is, and the loop goes on with the next pair.
                    foreach (string kv in a)
                    {
                        string[] p = kv.Split('=');
                        string fail = Guard.AdminPref(p[0], p.Length > 1 && p[1] == "1");
                        if (fail != null) o.WriteLine(fail);
                    }
                    break;
                case "cfa-app":
                    // "list" skips the change. After an add or remove, the whole allowed list is
                    // printed anyway as APP| lines.
                    if (Arg(a, 0) != "list") Guard.AdminCfaAllow(Arg(a, 0) == "add", Arg(a, 1));
                    foreach (string app in Guard.AdminCfaList()) o.WriteLine("APP|" + app);
                    break;
                case "startup":
                    // This verb is reached only from SetEnabled for machine-wide entries, so it
                    // always writes into the machine hive.
                    Autoruns.WriteApproved(Microsoft.Win32.Registry.LocalMachine, Arg(a, 0), Arg(a, 1), Arg(a, 2) == "1");
                    break;
                default:
                    throw new Exception("неизвестное действие " + verb);
            }
        }

        /// <summary>MpCmdRun с ожиданием; ненулевой код — исключение с его выводом.</summary>
        private static string Mp(string args)
        {
            // MpJob collects MpCmdRun's output in sb and returns the exit code. When the command
            // fails, the last non-empty output line becomes the exception message.
            StringBuilder sb = new StringBuilder();
            int code = new MpJob().Run(args, sb);
            string text = sb.ToString();
            // -ListAll answers 2 when the quarantine is empty on some Windows builds.
            if (code != 0 && !(args.EndsWith("-ListAll") && code == 2))
                throw new Exception(LastLine(text) ?? "MpCmdRun завершился с кодом " + code);
            return text;
        }

        private static string LastLine(string text)
        {
            // The whole text is trimmed before splitting, so trailing newlines do not leave an
            // empty last line. Empty output gives null, which makes Mp fall back to the exit-code
            // message.
            string[] lines = text.Trim().Split('\n');
            string l = lines[lines.Length - 1].Trim();
            return l == "" ? null : l;
        }

        private static void PrintExcl(TextWriter o)
        {
            foreach (Excl e in ListExcl()) o.WriteLine("EXCL|" + e.Kind + "|" + e.Value);
        }

        /// <summary>Исключения, прочитанные в этом процессе (он уже с правами администратора).</summary>
        public static List<Excl> ListExcl()
        {
            return Defender.ReadExclusions();
        }

        /// <summary>
        /// Задача планировщика, которая от имени системы включит защиту через minutes минут или
        /// («restart») при следующем запуске Windows.
        /// </summary>
        private static void CreateResumeTask(string minutes)
        {
            // Talks to the Task Scheduler COM service through late binding.
            dynamic svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
            svc.Connect();
            dynamic task = svc.NewTask(0);
            task.RegistrationInfo.Description = "Дозор: включает постоянную защиту после паузы";
            // The task may start late if its time was missed, and it runs and keeps running on
            // battery power.
            task.Settings.StartWhenAvailable = true;
            task.Settings.DisallowStartIfOnBatteries = false;
            task.Settings.StopIfGoingOnBatteries = false;
            // Trigger 1 runs once at a time, 8 at boot.
            dynamic trig = task.Triggers.Create(minutes == "restart" ? 8 : 1);
            // For "restart" the start boundary is now. Otherwise minutes is parsed, so "30" at
            // 14:00 gives 14:30:00 local time. A value that is not a number throws, and the pause
            // case turns that into a WARN line.
            trig.StartBoundary = DateTime.Now.AddMinutes(minutes == "restart" ? 0 : int.Parse(minutes)).ToString("yyyy-MM-ddTHH:mm:ss");
            dynamic act = task.Actions.Create(0);
            // The task runs this same executable with "--admin resume", which Dispatch sends to
            // ResumeIfPaused.
            act.Path = System.Windows.Forms.Application.ExecutablePath;
            act.Arguments = "--admin resume";
            // S-1-5-18 is the well-known SID of the local system account, so the task runs without
            // a signed-in user.
            task.Principal.UserId = "S-1-5-18";
            task.Principal.RunLevel = 1;
            // 6 create or update; 5 is the service logon of the system account.
            svc.GetFolder("\\").RegisterTaskDefinition(ResumeTask, task, 6, "SYSTEM", null, 5, null);
        }

        /// <summary>Снимает паузу: постоянная защита снова включена, задача возобновления удалена.</summary>
        public static void ResumeIfPaused()
        {
            // Monitoring is switched back on only when the preference says it is off, and the task
            // is deleted every time. Calling this when nothing is paused therefore only removes
            // the task.
            if (Defender.Pref("DisableRealtimeMonitoring", 0) != 0) Defender.InvokePref("Set", "DisableRealtimeMonitoring", false);
            Installer.DeleteTask(ResumeTask);
        }
    }
}
