using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Vallalin
{
    /// <summary>
    /// Builds the cleanup categories and carries out measuring and deleting. Each category is found
    /// by its Key, so the Key strings must stay the same as the ones checked in Analyze, Clean and
    /// AdminClean.
    /// </summary>
    public static class Cleaner
    {
        static string Env(Environment.SpecialFolder f) { return Environment.GetFolderPath(f); }
        static string LocalApp { get { return Env(Environment.SpecialFolder.LocalApplicationData); } }
        static string Win { get { return Env(Environment.SpecialFolder.Windows); } }
        // Where the system gives no Windows folder (Mono), its drive is the current folder.
        static string WinRoot { get { return Win == "" ? "" : Path.GetPathRoot(Win); } }
        static string ProgData { get { return Env(Environment.SpecialFolder.CommonApplicationData); } }

        /// <summary>
        /// The list is rebuilt from disk on every call. Browser cache folders are added only if
        /// they exist now, and "winold" appears only when Windows.old is present.
        /// </summary>
        public static List<CleanCategory> Categories()
        {
            var list = new List<CleanCategory>();

            // MinAgeHours = 24 leaves alone files written in the last day. For example, a scan at
            // 12:00 skips anything modified after 12:00 the day before.
            var temp = new CleanCategory { Key = "temp", Title = "Временные файлы", Desc = "Что программы и установщики оставили после себя", MinAgeHours = 24 };
            temp.Dirs.Add(Path.GetTempPath().TrimEnd('\\'));
            list.Add(temp);

            var wtemp = new CleanCategory { Key = "wtemp", Title = "Временные файлы Windows", Desc = "Папка Windows\\Temp", Admin = true, MinAgeHours = 24 };
            wtemp.Dirs.Add(Path.Combine(Win, "Temp"));
            list.Add(wtemp);

            var browsers = new CleanCategory
            {
                Key = "browsers", Title = "Кэш браузеров",
                       Desc = "Сохранённые копии страниц и картинок. Пароли, история и вход на сайты не трогаются. Для полной очистки закройте браузеры"
            };
            var offline = new CleanCategory
            {
                Key = "offline", DefaultOn = false, Title = "Офлайн-данные сайтов",
                       Desc = "Что сайты сохраняют, чтобы быстрее открываться и работать без интернета. Вход на сайты не слетит — сайты скачают нужное заново"
            };
            foreach (var p in BrowserProfiles())
            {
                // Firefox profiles come from the roaming folder, but their cache2 lives under the
                // local folder. It is collected from ffRoot below.
                if (p.Firefox) continue;
                foreach (var sub in new[] { "Cache", "Code Cache", "GPUCache" })
                {
                    var d = Path.Combine(p.Profile, sub);
                    if (Directory.Exists(d)) browsers.Dirs.Add(d);
                }
                var sw = Path.Combine(p.Profile, "Service Worker");
                if (Directory.Exists(sw)) offline.Dirs.Add(sw);
            }
            // Opera's profile is under the roaming folder while its caches are under the local
            // folder, so the cache paths are built from LocalApp directly.
            foreach (var browser in new[] { "Opera Software\\Opera Stable", "Opera Software\\Opera GX Stable" })
            {
                foreach (var sub in new[] { "Cache", "Code Cache", "GPUCache" })
                {
                    var d = Path.Combine(LocalApp, browser, sub);
                    if (Directory.Exists(d)) browsers.Dirs.Add(d);
                }
            }
            var ffRoot = Path.Combine(LocalApp, "Mozilla\\Firefox\\Profiles");
            if (Directory.Exists(ffRoot))
                foreach (var prof in SafeDirs(ffRoot))
                {
                    var c = Path.Combine(prof, "cache2");
                    if (Directory.Exists(c)) browsers.Dirs.Add(c);
                }
            list.Add(browsers);
            list.Add(offline);

            // Has no Dirs or Masks. Analyze and Clean handle it by its Key through the shell
            // recycle bin calls.
            list.Add(new CleanCategory { Key = "recycle", DefaultOn = false, Title = "Корзина", Desc = "Удалённые файлы, которые ещё можно восстановить. После очистки — уже нельзя" });

            var wu = new CleanCategory { Key = "wu", Title = "Кэш обновлений Windows", Desc = "Уже установленные обновления и файлы оптимизации доставки", Admin = true };
            wu.Dirs.Add(Path.Combine(Win, "SoftwareDistribution\\Download"));
            wu.Dirs.Add(Path.Combine(Win, "ServiceProfiles\\NetworkService\\AppData\\Local\\Microsoft\\Windows\\DeliveryOptimization\\Cache"));
            list.Add(wu);

            var thumbs = new CleanCategory { Key = "thumbs", Title = "Миниатюры картинок", Desc = "Windows создаст их заново, когда откроете папку" };
            // A mask is "folder|pattern". MaskFiles splits it at '|' and matches only files
            // directly in that folder, not in subfolders.
            thumbs.Masks.Add(Path.Combine(LocalApp, "Microsoft\\Windows\\Explorer") + "|thumbcache_*.db");
            list.Add(thumbs);

            var wer = new CleanCategory { Key = "wer", Title = "Отчёты об ошибках и дампы памяти", Desc = "Файлы, которые Windows сохраняет после сбоев программ", Admin = true };
            wer.Dirs.Add(Path.Combine(LocalApp, "CrashDumps"));
            wer.Dirs.Add(Path.Combine(LocalApp, "Microsoft\\Windows\\WER"));
            wer.Dirs.Add(Path.Combine(ProgData, "Microsoft\\Windows\\WER\\ReportArchive"));
            wer.Dirs.Add(Path.Combine(ProgData, "Microsoft\\Windows\\WER\\ReportQueue"));
            wer.Dirs.Add(Path.Combine(Win, "Minidump"));
            wer.Masks.Add(Win + "|MEMORY.DMP");
            list.Add(wer);

            var winold = Path.Combine(WinRoot, "Windows.old");
            if (Directory.Exists(winold))
                list.Add(new CleanCategory
                {
                    Key = "winold", Title = "Старая копия Windows (Windows.old)", Admin = true, DefaultOn = false,
                                  Desc = "Остаётся после большого обновления. После удаления вернуться к прежней версии Windows будет нельзя"
                });

            return list;
        }

        // ---------------- браузеры ----------------

        public class BrowserProfile
        {
            public string Browser;
            public string Process;
            public string Profile;
            public bool Firefox;
        }

        /// <summary>
        /// Each entry is one profile folder. A browser with several profiles appears several times
        /// with the same Browser and Process.
        /// </summary>
        public static List<BrowserProfile> BrowserProfiles()
        {
            var list = new List<BrowserProfile>();
            var chromium = new[]
            {
                new[] { "Google Chrome", "chrome", Path.Combine(LocalApp, "Google\\Chrome\\User Data") },
                new[] { "Microsoft Edge", "msedge", Path.Combine(LocalApp, "Microsoft\\Edge\\User Data") },
                new[] { "Яндекс Браузер", "browser", Path.Combine(LocalApp, "Yandex\\YandexBrowser\\User Data") },
                new[] { "Brave", "brave", Path.Combine(LocalApp, "BraveSoftware\\Brave-Browser\\User Data") },
                new[] { "Vivaldi", "vivaldi", Path.Combine(LocalApp, "Vivaldi\\User Data") },
                new[] { "Chromium", "chromium", Path.Combine(LocalApp, "Chromium\\User Data") }
            };
            foreach (var br in chromium)
            {
                if (!Directory.Exists(br[2])) continue;
                foreach (var prof in SafeDirs(br[2]))
                {
                    var name = Path.GetFileName(prof);
                    // Only "Default" and "Profile N" folders are taken as profiles. Other folders
                    // under User Data are left out, so nothing is wiped there.
                    if (name == "Default" || name.StartsWith("Profile "))
                        list.Add(new BrowserProfile { Browser = br[0], Process = br[1], Profile = prof });
                }
            }
            var roaming = Env(Environment.SpecialFolder.ApplicationData);
            var opera = new[] { new[] { "Opera", "Opera Software\\Opera Stable" }, new[] { "Opera GX", "Opera Software\\Opera GX Stable" } };
            foreach (var br in opera)
            {
                var root = Path.Combine(roaming, br[1]);
                if (Directory.Exists(root))
                {
                    var def = Path.Combine(root, "Default");
                    // Falls back to the root folder when no Default subfolder exists.
                    list.Add(new BrowserProfile { Browser = br[0], Process = "opera", Profile = Directory.Exists(def) ? def : root });
                }
            }
            var ff = Path.Combine(roaming, "Mozilla\\Firefox\\Profiles");
            foreach (var prof in SafeDirs(ff))
                if (File.Exists(Path.Combine(prof, "prefs.js")))
                    list.Add(new BrowserProfile { Browser = "Firefox", Process = "firefox", Profile = prof, Firefox = true });
            return list;
        }

        /// <summary>
        /// Returns each browser's display name once, even when it has several profiles. Opera and
        /// Opera GX share the process name "opera", so both are listed whenever that process runs.
        /// </summary>
        public static List<string> RunningBrowsers()
        {
            var seen = new List<string>();
            foreach (var p in BrowserProfiles())
                if (!seen.Contains(p.Browser) && Process.GetProcessesByName(p.Process).Length > 0)
                    seen.Add(p.Browser);
            return seen;
        }

        /// <summary>Очистка следов в браузерах.</summary>
        public static CleanResult WipeBrowsers(bool passwords)
        {
            var r = new CleanResult();
            foreach (var p in BrowserProfiles())
            {
                var files = new List<string>();
                var dirs = new List<string>();
                if (p.Firefox)
                {
                    files.AddRange(new[] { "cookies.sqlite", "cookies.sqlite-wal", "cookies.sqlite-shm",
                        "formhistory.sqlite", "sessionstore.jsonlz4", "webappsstore.sqlite" });
                    dirs.AddRange(new[] { "sessionstore-backups", "storage\\default" });
                    if (passwords) files.AddRange(new[] { "logins.json", "logins-backup.json" });
                }
                else
                {
                    foreach (var f in new[] { "History", "Visited Links", "Top Sites", "Shortcuts", "Favicons",
                        "Network Action Predictor", "Cookies", "Network\\Cookies", "Web Data" })
                    {
                        files.Add(f);
                        // Each SQLite file is paired with its "-journal" sidecar, so no
                        // half-written journal is left beside a deleted database.
                        files.Add(f + "-journal");
                    }
                    files.Add("History Provider Cache");
                    dirs.AddRange(new[] { "Local Storage", "Session Storage", "IndexedDB", "Sessions", "File System",
                        "databases", "Service Worker", "blob_storage" });
                    // Saved logins are removed only when the caller passes passwords = true.
                    if (passwords)
                        foreach (var f in new[] { "Login Data", "Login Data For Account" })
                        {
                            files.Add(f);
                            files.Add(f + "-journal");
                        }
                }
                foreach (var f in files)
                {
                    var fi = new FileInfo(Path.Combine(p.Profile, f));
                    if (fi.Exists) DeleteFile(fi, r);
                }
                foreach (var sub in dirs)
                {
                    var d = Path.Combine(p.Profile, sub);
                    // A storage folder that is a link, or whose attributes cannot be read, is
                    // skipped whole.
                    if (!Directory.Exists(d) || IsLink(d)) continue;
                    foreach (var fi in Walk(d)) DeleteFile(fi, r);
                    // true: the storage folder itself is also removed once it is empty.
                    RemoveEmptyDirs(d, true);
                }
            }
            return r;
        }

        // ---------------- обход и удаление ----------------

        static IEnumerable<string> SafeDirs(string dir)
        {
            // A missing or unreadable folder gives an empty list instead of an exception.
            try { return Directory.GetDirectories(dir); }
            catch { return new string[0]; }
        }

        static bool IsLink(string path)
        {
            // Any error counts as a link, so callers skip paths they cannot inspect.
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch { return true; }
        }

        /// <summary>Все файлы в дереве, не заходя по ссылкам (в Windows.old бывают кольца).</summary>
        static IEnumerable<FileInfo> Walk(string dir)
        {
            // Uses an explicit stack rather than recursion. A folder that cannot be listed is
            // passed over and the walk goes on.
            var stack = new Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0)
            {
                var d = stack.Pop();
                FileInfo[] files = null;
                DirectoryInfo[] subs = null;
                try
                {
                    var di = new DirectoryInfo(d);
                    // Each folder's contents are read into arrays before anything is yielded.
                    // Because of that, callers can delete the yielded files without upsetting the
                    // listing.
                    files = di.GetFiles();
                    subs = di.GetDirectories();
                }
                catch { }
                if (files != null)
                    foreach (var f in files) yield return f;
                if (subs != null)
                    foreach (var s in subs)
                        if ((s.Attributes & FileAttributes.ReparsePoint) == 0)
                            stack.Push(s.FullName);
            }
        }

        static IEnumerable<FileInfo> MaskFiles(string spec)
        {
            var p = spec.Split('|');
            FileInfo[] files;
            // The files are fetched into an array first because C# does not allow yield inside a
            // try that has a catch. A bad folder or pattern yields nothing.
            try { files = new DirectoryInfo(p[0]).GetFiles(p[1]); }
            catch { yield break; }
            foreach (var f in files) yield return f;
        }

        /// <summary>Подсчёт размера целевой категории.</summary>
        public static void Analyze(CleanCategory c)
        {
            if (c.Key == "recycle")
            {
                long size, items;
                // If the query fails, the size shows as 0 and Files keeps its old value.
                if (RecycleInfo(out size, out items)) { c.Size = size; c.Files = (int)items; }
                else c.Size = 0;
                return;
            }
            if (c.Key == "winold")
            {
                long size = 0;
                int n = 0;
                foreach (var f in Walk(Path.Combine(WinRoot, "Windows.old")))
                {
                    size += f.Length;
                    n++;
                }
                // -1 marks "nothing could be counted", both here and at the end for a denied
                // folder that gave no files.
                c.Size = n > 0 ? size : -1;
                c.Files = n;
                return;
            }
            long total = 0;
            int count = 0;
            bool denied = false;
            var cut = DateTime.Now.AddHours(-c.MinAgeHours);
            foreach (var dir in c.Dirs)
            {
                if (!Directory.Exists(dir)) continue;
                // Walk swallows every error, so access is probed here first. This is the only way
                // to tell "denied" apart from "empty".
                try { Directory.GetFileSystemEntries(dir); }
                catch (UnauthorizedAccessException) { denied = true; continue; }
                catch { continue; }
                foreach (var f in Walk(dir))
                {
                    // MinAgeHours = 0 turns the age filter off.
                    if (c.MinAgeHours > 0 && f.LastWriteTime > cut) continue;
                    total += f.Length;
                    count++;
                }
            }
            foreach (var m in c.Masks)
                foreach (var f in MaskFiles(m))
                {
                    total += f.Length;
                    count++;
                }
            // A denial is reported only when no other folder gave files. Otherwise the partial
            // total is shown.
            c.Size = denied && count == 0 ? -1 : total;
            c.Files = count;
        }

        /// <summary>Выполнить очистку категории.</summary>
        public static void Clean(CleanCategory c, CleanResult r)
        {
            if (c.Key == "recycle")
            {
                long size, items;
                // The size is read before emptying, because afterwards the bin reports zero.
                if (RecycleInfo(out size, out items) && EmptyRecycle())
                {
                    r.Freed += size;
                    r.Deleted += (int)items;
                }
                return;
            }
            if (c.Key == "winold")
            {
                CleanWindowsOld(r);
                return;
            }
            var cut = DateTime.Now.AddHours(-c.MinAgeHours);
            foreach (var dir in c.Dirs)
            {
                if (!Directory.Exists(dir) || IsLink(dir)) continue;
                foreach (var f in Walk(dir))
                {
                    // Files that are too new are counted as Skipped so the result matches what
                    // Analyze left out.
                    if (c.MinAgeHours > 0 && f.LastWriteTime > cut) { r.Skipped++; continue; }
                    DeleteFile(f, r);
                }
                // false keeps the category's root folder, such as Temp, and removes only its empty
                // subfolders.
                RemoveEmptyDirs(dir, false);
            }
            foreach (var m in c.Masks)
                foreach (var f in MaskFiles(m))
                    DeleteFile(f, r);
        }

        static void DeleteFile(FileInfo f, CleanResult r)
        {
            try
            {
                // The length is read first because it cannot be read once the file is gone.
                long len = f.Length;
                // ReadOnly makes Delete throw, so the attributes are reset before deleting. Every
                // failure, for any reason, is counted in Skipped.
                if ((f.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                    f.Attributes = FileAttributes.Normal;
                f.Delete();
                r.Freed += len;
                r.Deleted++;
            }
            catch { r.Skipped++; }  // занят — пропускаем молча
        }

        /// <summary>
        /// Works depth-first, so a parent becomes empty once its empty children are gone. Link
        /// subfolders are not entered or removed.
        /// </summary>
        static void RemoveEmptyDirs(string dir, bool removeSelf)
        {
            string[] subs;
            try { subs = Directory.GetDirectories(dir); }
            catch { return; }
            foreach (var s in subs)
                if (!IsLink(s)) RemoveEmptyDirs(s, true);
            if (removeSelf)
                try { if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir); }
                catch { }
        }

        /// <summary>Windows.old штатно чистит cleanmgr (sageset/sagerun), он же удаляет
        /// кольцевые ссылки, которые мешают обычному удалению.</summary>
        static void CleanWindowsOld(CleanResult r)
        {
            var dir = Path.Combine(WinRoot, "Windows.old");
            long before = 0;
            // cleanmgr reports no totals, so the freed amount is the tree size before minus the
            // size after.
            foreach (var f in Walk(dir)) before += f.Length;
            try
            {
                // Waits at most 30 min (1,800,000 ms). If the start fails, the size after equals
                // the size before and nothing is counted as freed.
                using (var p = Process.Start(new ProcessStartInfo("cleanmgr.exe", "/AUTOCLEAN") { UseShellExecute = false, CreateNoWindow = true }))
                    p.WaitForExit(30 * 60 * 1000);
            }
            catch { }
            long after = 0;
            if (Directory.Exists(dir)) foreach (var f in Walk(dir)) after += f.Length;
            // Clamped to zero so that a tree which grew during the wait never lowers Freed.
            r.Freed += Math.Max(0, before - after);
        }

        // ---------------- корзина ----------------

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        struct ShQueryRbInfo64 { public int cbSize; public long i64Size; public long i64NumItems; }
        /// <summary>
        /// Same fields with 4-byte packing. The longs sit at offset 4 and the struct is 20 bytes,
        /// against offset 8 and 24 bytes with Pack = 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct ShQueryRbInfo32 { public int cbSize; public long i64Size; public long i64NumItems; }

        [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBinW", CharSet = CharSet.Unicode)]
        static extern int SHQueryRecycleBin32(string root, ref ShQueryRbInfo32 info);
        [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBinW", CharSet = CharSet.Unicode)]
        static extern int SHQueryRecycleBin64(string root, ref ShQueryRbInfo64 info);
        [DllImport("shell32.dll", EntryPoint = "SHEmptyRecycleBin", CharSet = CharSet.Unicode)]
        static extern int SHEmptyRecycleBin(IntPtr hwnd, string root, uint flags);

        public static bool RecycleInfo(out long size, out long count)
        {
            size = 0;
            count = 0;
            try
            {
                // The layout is picked by process bitness. cbSize comes from Marshal.SizeOf of the
                // chosen struct so the shell knows which one it was given.
                if (IntPtr.Size == 8)
                {
                    var i = new ShQueryRbInfo64 { cbSize = Marshal.SizeOf(typeof(ShQueryRbInfo64)) };
                    // root = null asks for the totals of all drives. Any nonzero HRESULT counts as
                    // failure.
                    if (SHQueryRecycleBin64(null, ref i) != 0) return false;
                    size = i.i64Size;
                    count = i.i64NumItems;
                }
                else
                {
                    var i = new ShQueryRbInfo32 { cbSize = Marshal.SizeOf(typeof(ShQueryRbInfo32)) };
                    if (SHQueryRecycleBin32(null, ref i) != 0) return false;
                    size = i.i64Size;
                    count = i.i64NumItems;
                }
                return true;
            }
            catch { return false; }
        }

        static bool EmptyRecycle()
        {
            // No prompt, progress window or sound, so the call can run unattended and from a
            // service.
            const uint F_NOCONFIRMATION = 0x1, F_NOPROGRESSUI = 0x2, F_NOSOUND = 0x4;
            try
            {
                int hr = SHEmptyRecycleBin(IntPtr.Zero, null, F_NOCONFIRMATION | F_NOPROGRESSUI | F_NOSOUND);
                return hr == 0 || hr == unchecked((int)0x8000FFFF);  // корзина уже пуста
            }
            catch { return false; }
        }

        /// <summary>
        /// The folders of a category that lie in the user's own profile, as a category of their
        /// own. The elevated helper may run under another account, whose profile is not the
        /// user's, so the user's process cleans these and AdminClean leaves them out.
        /// </summary>
        public static CleanCategory ProfilePart(CleanCategory c)
        {
            var p = new CleanCategory { MinAgeHours = c.MinAgeHours };
            p.Dirs = c.Dirs.FindAll(InProfile);
            return p;
        }

        static bool InProfile(string dir) { return dir.StartsWith(LocalApp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }

        /// <summary>Очистка администраторских категорий от имени службы.</summary>
        public static CleanResult AdminClean(string[] keys)
        {
            var r = new CleanResult();
            // Keys are matched without regard to case. Non-admin categories are ignored even if
            // their keys are passed. Categories() resolves folders for the account running this
            // call, so the folders of its profile are left to the user's process (ProfilePart).
            var set = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
            foreach (var c in Categories())
                if (c.Admin && set.Contains(c.Key))
                {
                    c.Dirs.RemoveAll(InProfile);
                    Clean(c, r);
                }
            return r;
        }
    }
}
