using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Vallalin {
    // ------------------------------------------------------------
    // Автообновление (сверка версий, безопасная установка).
    //
    // На сервере лежит version.json — версия, ссылка, контрольная сумма.
    // Скачанный установщик проверяется по SHA-256 и только после этого
    // запускается в тихом режиме.
    // ------------------------------------------------------------
    public class UpdateInfo {
        public string Version;
        public string Url;
        public string Sha256;
        public long   Size;
        public string Notes;
    }

    public static class Updater {
        // The address can be pointed elsewhere (a local stand-in) through VALLALIN_UPDATE_URL.
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("VALLALIN_UPDATE_URL") ?? "https://zenmefen.example/project/vallalin/";

        /// <summary>
        /// An exception thrown from a static constructor would make every later call to Updater
        /// fail, so a refused protocol change is ignored and the system default stays.
        /// </summary>
        static Updater() {
            // на старых Windows-ах по умолчанию может не быть TLS 1.2,
            // а сервер обновлений его требует
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        /// <summary>
        /// Сверяет версию с сервером. Возвращает UpdateInfo, если вышла
        /// версия новее установленной; иначе null. error — причина, по
        /// которой проверка не смогла пройти (сети нет, сервер дал мусор…)
        /// </summary>
        public static UpdateInfo Check(out string error) {
            // A null result with a null error means the server version is not newer; a null result
            // with an error means the check itself failed.
            error = null;
            try {
                string json;
                // cache-bust — чтобы не вернулся закэшированный старый файл
                var req = (HttpWebRequest)WebRequest.Create(BaseUrl + "version.json?t=" + DateTime.UtcNow.Ticks);
                req.Timeout   = 15000;
                req.UserAgent = "Vallalin/" + MainForm.Version;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr   = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                    json = sr.ReadToEnd();

                // Any JSON that is not an object, such as an array or a bare value, leaves d null.
                var d = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                if (d == null) { error = "Сервер обновлений ответил непонятно"; return null; }

                // Get returns "" for a missing key, so ToLowerInvariant never sees null here.
                var u = new UpdateInfo {
                    Version = Get(d, "version"),
                    Url     = Get(d, "url"),
                    Sha256  = Get(d, "sha256").ToLowerInvariant(),
                    Notes   = Get(d, "notes")
                };
                // A missing or non-numeric size leaves 0; Download then relies on ContentLength
                // alone for progress.
                long size; long.TryParse(Get(d, "size"), out size);
                u.Size = size;

                // подсовывать стороннюю ссылку на установщик нельзя — только
                // со своего же сайта и только обычным https
                if (!u.Url.StartsWith(BaseUrl, StringComparison.OrdinalIgnoreCase) || u.Sha256.Length != 64) {
                    error = "Файл обновления описан неверно";
                    return null;
                }
                return IsNewer(u.Version, MainForm.Version) ? u : null;
            } catch (WebException ex) {
                // version.json на сервере ещё не залит — это не ошибка, а «пока тихо»
                var resp = ex.Response as HttpWebResponse;
                // Every other web failure, including timeouts and non-404 HTTP codes, is reported
                // as no connection.
                error = (resp != null && resp.StatusCode == HttpStatusCode.NotFound)
                    ? "На сервере пока нет обновлений"
                    : "Нет связи с сервером обновлений";
                return null;
            } catch (Exception ex) {
                error = ex.Message; return null;
            }
        }

        static string Get(Dictionary<string, object> d, string k) {
            // An absent key and a JSON null both give "".
            object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>1.0.6 новее 1.0.5; запись «1» читается как «1.0»</summary>
        public static bool IsNewer(string remote, string local) {
            Version a, b;
            // If either side does not parse, no update is offered.
            if (!Version.TryParse(Norm(remote), out a) || !Version.TryParse(Norm(local), out b)) return false;
            return a > b;
        }
        static string Norm(string v) {
            v = (v ?? "").Trim();
            // For example, "2" becomes "2.0", which Version.TryParse accepts and which is newer
            // than 1.0.1.
            return v.IndexOf('.') < 0 ? v + ".0" : v;   // Version требует минимум «1.0»
        }

        /// <summary>
        /// Скачивает установщик во временную папку и проверяет SHA-256.
        /// Возвращает путь к файлу или null. Файл, не совпавший по хэшу,
        /// удаляется — обновление не применяется.
        /// </summary>
        public static string Download(UpdateInfo u, Action<int> progress, out string error) {
            error = null;
            // Each call gets its own GUID folder, so no earlier download is overwritten, and
            // deleting the folder removes only this attempt.
            string dir  = Path.Combine(Path.GetTempPath(), "vallalin-update-" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(dir, "Vallalin.exe");
            try {
                Directory.CreateDirectory(dir);
                var req = (HttpWebRequest)WebRequest.Create(u.Url);
                req.Timeout           = 30000;
                req.ReadWriteTimeout  = 60000;
                req.UserAgent         = "Vallalin/" + MainForm.Version;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var src = resp.GetResponseStream())
                using (var dst = File.Create(file)) {
                    // ContentLength is -1 when the server omits it; then the size from
                    // version.json is used, and with neither known no progress is reported.
                    long total = resp.ContentLength > 0 ? resp.ContentLength : u.Size;
                    long got = 0; var buf = new byte[81920]; int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                        dst.Write(buf, 0, n);
                        got += n;
                        // For example, 40 960 of 81 920 bytes reports 50.
                        if (progress != null && total > 0) progress((int)(got * 100 / total));
                    }
                }

                string hash;
                using (var fs = File.OpenRead(file))
                using (var sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();

                // Both hashes are lowercase hex, this one from ToLowerInvariant and u.Sha256 from
                // Check; an uppercase value on either side would never match.
                if (hash != u.Sha256) {
                    try { Directory.Delete(dir, true); } catch { }
                    error = "Скачанный файл не совпал с ожидаемым — обновление не установлено (возможно, файл повреждён при загрузке)";
                    return null;
                }
                // On success the folder is kept, because the installer is run from it.
                return file;
            } catch (Exception ex) {
                try { Directory.Delete(dir, true); } catch { }
                error = "Не удалось скачать обновление: " + ex.Message;
                return null;
            }
        }

        /// <summary>Запускает проверенный установщик в тихом режиме</summary>
        public static void RunInstaller(string file) {
            Process.Start(new ProcessStartInfo(file, "--install-now") { UseShellExecute = true });
        }
    }
}
