/*
 * Switches Windows DNS between the system settings and two fixed resolver pairs on each adapter
 * that WMI reports as physical and that Skip does not exclude, and registers DNS-over-HTTPS
 * templates for the chosen pair. Apply enumerates adapters through Adapters and saves each
 * adapter's prior DNS from the registry into the backup dictionary once. It then issues netsh
 * commands, and for mode 0 it restores the saved servers and deletes the backup. CurrentMode reads
 * the same registry values to report the mode in effect. Set picks the FAIL| lines that Netsh logs
 * out of the elevated process's output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Vallalin
{
    // Системный переключатель DNS на AdGuard DNS. Настраивает DNS Windows, которым пользуются все браузеры.
    //  mode 1 Default: 94.140.14.14/15.15 + на каждом адаптере DNS-over-HTTPS
    //  mode 2 Family:  94.140.14.15/15.16 (родительский контроль)
    //
    // Применение идёт через Defender.RunAdmin("adblock", mode), повышенный процесс вызывает AdminSet.
    // Прежние DNS адаптеров хранятся в ProgramData\Vallalin\dns-backup.ini, чтобы их можно было восстановить.
    // Если у адаптера прежних DNS не было, при восстановлении включается автоматический DHCP.
    //
    // После netsh гасим резолвер-кэш, чтобы браузеры сразу подхватили новый DNS.
    public static class AdBlock
    {
        /// <summary>
        /// Clears the local resolver cache; Apply ignores both its result and any exception it
        /// throws.
        /// </summary>
        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        static extern bool DnsFlushResolverCache();

        /// <summary>
        /// Holds one adapter's connection name, which netsh uses to address it, its GUID, which
        /// keys the registry and the backup, and its hardware name.
        /// </summary>
        public class Adapter
        {
            public string Name = "", Guid = "", Desc = "";
        }

        // Индекс 1 Default, 2 Family.
        static readonly string[][] V4 = { null,
            new[] { "94.140.14.14", "94.140.15.15" }, new[] { "94.140.14.15", "94.140.15.16" } };
        /// <summary>
        /// Uses the same index layout as V4, with index 0 null, so mode 0 must never index these
        /// arrays; Apply only reads them when mode is above 0.
        /// </summary>
        static readonly string[][] V6 = { null,
            new[] { "2a10:50c0::ad1:ff", "2a10:50c0::ad2:ff" }, new[] { "2a10:50c0::bad1:ff", "2a10:50c0::bad2:ff" } };
        /// <summary>
        /// Holds the DoH template for each mode, registered for all four addresses of that mode.
        /// </summary>
        static readonly string[] Doh = { null, "https://dns.adguard-dns.com/dns-query", "https://family.adguard-dns.com/dns-query" };
        /// <summary>
        /// Tested against the connection name and hardware name joined by a space; any match drops
        /// the adapter, so tunnels, virtual switches and similar interfaces keep their DNS.
        /// </summary>
        static readonly Regex Skip = new Regex("tun|tap|vpn|wireguard|tailscale|zerotier|hamachi|wintun|openvpn|hyper-v|virtualbox|vmware|vethernet|loopback|bluetooth|ppp|wan miniport|npcap|kernel debug", RegexOptions.IgnoreCase);

        /// <summary>
        /// Points to a path under the machine-wide application data folder, so every user of the
        /// machine shares the backup; Apply, ReadBackup, WriteBackup and HasBackup all use it.
        /// </summary>
        static string BackupFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Vallalin\\dns-backup.ini"); }
        }

        /// <summary>
        /// Keeps adapters that have a connection name, report PhysicalAdapter true, have a GUID and
        /// match no Skip pattern. A WMI failure returns the adapters gathered so far, possibly
        /// none.
        /// </summary>
        public static List<Adapter> Adapters()
        {
            var list = new List<Adapter>();
            try
            {
                using (var q = new ManagementObjectSearcher("SELECT NetConnectionID, GUID, Name, PhysicalAdapter FROM Win32_NetworkAdapter WHERE NetConnectionID IS NOT NULL"))
                    foreach (ManagementObject mo in q.Get())
                    {
                        string conn = Convert.ToString(mo["NetConnectionID"]), guid = Convert.ToString(mo["GUID"]), desc = Convert.ToString(mo["Name"]);
                        bool phys = false;
                        // A null or non-boolean PhysicalAdapter throws on the cast and leaves phys
                        // false, which drops the adapter.
                        try { phys = (bool)mo["PhysicalAdapter"]; } catch { }
                        mo.Dispose();
                        if (phys && !string.IsNullOrEmpty(guid) && !Skip.IsMatch(conn + " " + desc)) list.Add(new Adapter() { Name = conn, Guid = guid, Desc = desc });
                    }
            }
            catch { }
            return list;
        }

        // Читаем NameServer из реестра (без netsh): быстро и не зависит от локали Windows.
        static string StaticDns(bool v6, string guid)
        {
            // Returns an empty string on a missing key, a null value or any error.
            try { using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + (v6 ? "Tcpip6" : "Tcpip") + @"\Parameters\Interfaces\" + guid)) return k == null ? "" : (Convert.ToString(k.GetValue("NameServer")) ?? "").Trim(); }
            catch { return ""; }
        }

        // Текущее состояние из реальных DNS-настроек адаптеров: 0 системный, 1 Default, 2 Family.
        // Если адаптеры настроены по-разному, возвращается -1.
        public static int CurrentMode()
        {
            // The value -2 means no adapter has been checked yet; with no adapters it survives the
            // loop and the method returns 0.
            int seen = -2;
            foreach (var a in Adapters())
            {
                string s = StaticDns(false, a.Guid);
                // Only the first IPv4 address of each mode is tested, as a substring; a value
                // holding the mode 2 primary gives 2, and anything else gives 0.
                int m = s.Contains(V4[1][0]) ? 1 : (s.Contains(V4[2][0]) ? 2 : 0);
                if (seen == -2) seen = m;
                else if (seen != m) return -1;
            }
            // At this point seen is either -2 or a mode, so this test only maps the no-adapter
            // case to 0.
            return seen >= 0 ? seen : 0;
        }

        /// <summary>
        /// True when a process with either of the two names is running; an enumeration error counts
        /// as not running.
        /// </summary>
        public static bool AdGuardAppRunning
        {
            get { try { return Process.GetProcessesByName("AdguardSvc").Length > 0 || Process.GetProcessesByName("Adguard").Length > 0; } catch { return false; } }
        }

        // Вызывается уже повышенным процессом: меняет реальный режим.
        public static string AdminSet(int mode) { return Apply(mode, false); }

        /// <summary>
        /// With dryRun true nothing executes: each interface command line goes into the returned
        /// log, the backup file is left untouched and the cache is not flushed. DoH commands pass a
        /// null log and never appear. Otherwise the log holds only FAIL| lines.
        /// </summary>
        public static string Apply(int mode, bool dryRun)
        {
            var log = new StringBuilder();
            var backup = ReadBackup();
            foreach (var a in Adapters())
            {
                // netsh takes the connection name in quotes, so embedded quotes are stripped
                // rather than escaped.
                string ifc = "\"" + a.Name.Replace("\"", "") + "\"";
                if (mode == 0)
                {
                    string p4, p6;
                    // Only adapters with a saved IPv4 entry are restored, and the others keep
                    // their current DNS. A missing IPv6 entry becomes an empty string, which sets
                    // IPv6 to DHCP.
                    if (backup.TryGetValue(a.Guid + "|4", out p4)) { backup.TryGetValue(a.Guid + "|6", out p6); Restore(ifc, false, p4, log, dryRun); Restore(ifc, true, p6 ?? "", log, dryRun); }
                }
                else
                {
                    // The backup is taken only the first time an adapter is switched, so moving
                    // from mode 1 to mode 2 keeps the original servers. Values already in either
                    // resolver range are saved as empty, so a later restore falls back to DHCP.
                    if (!backup.ContainsKey(a.Guid + "|4")) { string b4 = StaticDns(false, a.Guid), b6 = StaticDns(true, a.Guid); if (IsAdGuard(b4)) b4 = ""; if (IsAdGuard(b6)) b6 = ""; backup[a.Guid + "|4"] = b4; backup[a.Guid + "|6"] = b6; }
                    // set replaces the whole list with the primary address, then add appends the
                    // secondary at index 2; validate=no skips netsh's server validation.
                    Netsh("interface ipv4 set dnsservers name=" + ifc + " source=static address=" + V4[mode][0] + " register=primary validate=no", log, dryRun);
                    Netsh("interface ipv4 add dnsservers name=" + ifc + " address=" + V4[mode][1] + " index=2 validate=no", log, dryRun);
                    Netsh("interface ipv6 set dnsservers name=" + ifc + " source=static address=" + V6[mode][0] + " register=primary validate=no", log, dryRun);
                    Netsh("interface ipv6 add dnsservers name=" + ifc + " address=" + V6[mode][1] + " index=2 validate=no", log, dryRun);
                }
            }
            // Шаблоны DoH для адресов AdGuard: старые удаляем, для выбранного режима добавляем.
            for (int m = 1; m <= 2; m++) foreach (var d in Concat(V4[m], V6[m]))
                    Netsh("dns delete encryption server=" + d, null, dryRun);
            if (mode > 0) foreach (var d in Concat(V4[mode], V6[mode]))
                    Netsh("dns add encryption server=" + d + " dohtemplate=" + Doh[mode] + " autoupgrade=yes udpfallback=yes", null, dryRun);
            // In mode 0 the backup file is removed after restoring. Otherwise the whole dictionary
            // is written back, including entries for adapters not seen in this run.
            if (!dryRun)
            {
                if (mode == 0) { try { File.Delete(BackupFile); } catch { } } else WriteBackup(backup);
                try { DnsFlushResolverCache(); } catch { }
            }
            return log.ToString();
        }

        /// <summary>
        /// Matches either resolver range by substring, for both IPv4 and IPv6 strings.
        /// </summary>
        static bool IsAdGuard(string dns) { return dns.Contains("94.140.") || dns.Contains("2a10:50c0"); }
        static IEnumerable<string> Concat(string[] a, string[] b) { foreach (var x in a) yield return x; foreach (var x in b) yield return x; }

        // Восстановить прежний DNS адаптера (или автоматический DHCP, если прежних DNS не было)
        static void Restore(string n, bool v6, string prev, StringBuilder log, bool dryRun)
        {
            string fam = v6 ? "ipv6" : "ipv4";
            var list = Array.FindAll(prev.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries), s => { System.Net.IPAddress ip; return System.Net.IPAddress.TryParse(s, out ip); });
            if (list.Length == 0) { Netsh("interface " + fam + " set dnsservers name=" + n + " source=dhcp", log, dryRun); return; }
            Netsh("interface " + fam + " set dnsservers name=" + n + " source=static address=" + list[0] + " register=primary validate=no", log, dryRun);
            // Adds the remaining servers at index 2, 3 and so on, keeping the saved order.
            for (int i = 1; i < list.Length; i++) Netsh("interface " + fam + " add dnsservers name=" + n + " address=" + list[i] + " index=" + (i + 1) + " validate=no", log, dryRun);
        }

        static void Netsh(string args, StringBuilder log, bool dryRun)
        {
            if (dryRun) { if (log != null) log.AppendLine("netsh " + args); return; }
            // Reads stdout to the end before waiting at most 20 seconds; a non-zero exit code, or
            // any exception, is logged with the command and its output or message.
            try { var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe"), args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.GetEncoding(866) }; using (var p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(20000); if (p.ExitCode != 0 && log != null) log.AppendLine("FAIL|" + args + " → " + o.Trim()); } }
            catch (Exception ex) { if (log != null) log.AppendLine("FAIL|" + args + " → " + ex.Message); }
        }

        static Dictionary<string, string> ReadBackup()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Splits each line at its first '='; lines with no '=' or a leading one are skipped,
            // later duplicate keys win and keys compare case-insensitively. An unreadable file
            // yields an empty dictionary.
            try { if (File.Exists(BackupFile)) foreach (var ln in File.ReadAllLines(BackupFile, Encoding.UTF8)) { int i = ln.IndexOf('='); if (i > 0) d[ln.Substring(0, i)] = ln.Substring(i + 1); } }
            catch { }
            return d;
        }

        /// <summary>
        /// Writes key=value lines in the format ReadBackup parses, creating the folder first;
        /// exceptions are not caught here.
        /// </summary>
        static void WriteBackup(Dictionary<string, string> d)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BackupFile));
            var sb = new StringBuilder();
            foreach (var kv in d) sb.AppendLine(kv.Key + "=" + kv.Value);
            File.WriteAllText(BackupFile, sb.ToString(), Encoding.UTF8);
        }

        // Есть ли сохранённый прежний DNS (удобно гасить элементы при режиме «Системный»)
        public static bool HasBackup { get { return File.Exists(BackupFile); } }

        // Меняем режим через повышенный процесс (Defender.RunAdmin). Возвращает null при успехе, иначе текст ошибок.
        public static string Set(int mode)
        {
            string outp, err;
            // When the elevated launch fails, its error text is returned directly and no output is
            // inspected.
            if (!Defender.RunAdmin(out outp, out err, "adblock", mode.ToString())) return err;
            var fails = new List<string>();
            // Collects the text after FAIL| from each output line, which is the format Netsh
            // writes into Apply's log.
            foreach (var ln in outp.Split('\n')) { var l = ln.Trim(); if (l.StartsWith("FAIL|")) fails.Add(l.Substring(5)); }
            // Null means the elevated run reported no failing interface command.
            return fails.Count > 0 ? string.Join("; ", fails.ToArray()) : null;
        }
    }
}
