/*
 * Talks to the VirusTotal v3 API: looks up a file report by SHA-256, uploads a file for scanning,
 * checks whether an analysis has finished, and keeps the API key encrypted with DPAPI as Base64
 * text. Every request is built by Req and sent through Send, which turns HTTP failures into a
 * status code and body instead of throwing. ErrorText maps those codes to messages. Parse fills a
 * VtResult through helpers that yield null, empty text or zero for missing keys. Verdict and Rank
 * turn per-engine results into display text and a sort order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Vallalin {
    // ------------------------------------------------------------
    // Проверка файлов в VirusTotal (REST API v3)
    // ------------------------------------------------------------
    // Ключ личный и бесплатный: https://www.virustotal.com/gui/my-apikey
    // Хранится на диске только в зашифрованном виде — шифрует DPAPI,
    // расшифровать может лишь тот же пользователь Windows на этом ПК.
    // ------------------------------------------------------------

    public class VtEngine {
        public string Name = "";
        public string Category = "";     // malicious / suspicious / undetected / harmless / type-unsupported
        public string Result = "";       // название угрозы по версии антивируса
    }

    /// <summary>
    /// Http keeps the raw status from Send. Found is true only for 200 with no Error, so a 404
    /// lookup gives Found false while Error stays null.
    /// </summary>
    public class VtResult {
        public int Http;                 // 0 — не было связи
        public string Error;
        public int Malicious, Suspicious, Undetected, Harmless;
        /// <summary>
        /// Total sums only the four counted categories; unsupported, timed-out and failed engines
        /// are not included.
        /// </summary>
        public int Total { get { return Malicious + Suspicious + Undetected + Harmless; } }
        public bool Found { get { return Http == 200 && Error == null; } }
        public DateTime Date = DateTime.MinValue;        // последняя проверка
        public string Label = "";                        // самое распространённое имя угрозы
        public string Type = "";                         // PE32, ZIP и т. п.
        public string Name = "";                         // под каким именем его знает VT
        public List<VtEngine> Engines = new List<VtEngine>();
    }

    public static class VirusTotal {
        // The address can be pointed elsewhere (a local stand-in) through VALLALIN_VT_API.
        private static readonly string Api = Environment.GetEnvironmentVariable("VALLALIN_VT_API") ?? "https://www.virustotal.com/api/v3/";

        // больше этого бесплатный API не принимает
        public const long MaxUpload = 32L * 1024 * 1024;

        static VirusTotal() {
            // VirusTotal принимает только TLS 1.2+; на старых Windows 7/8
            // по умолчанию может быть Ssl3/Tls — рукопожатие тогда рвётся.
            // Ошибку ловим: это статический конструктор, исключение отсюда
            // сломало бы любое обращение к классу. Если TLS 1.3 система
            // не знает, включаем хотя бы TLS 1.2.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
        }

        // ---------------- ключ ----------------

        public static string Protect(string key) {
            // привязан к учётной записи Windows: чужой аккаунт и другой ПК его не прочитают
            var raw = ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser);
            // Base64 makes the encrypted bytes storable as text; Unprotect reverses both steps.
            return Convert.ToBase64String(raw);
        }

        /// <summary>
        /// Returns an empty string for an empty setting, broken Base64 or data encrypted by another
        /// user or machine, so callers see the same value as when no key is set.
        /// </summary>
        public static string Unprotect(string stored) {
            if (string.IsNullOrEmpty(stored)) return "";
            try {
                var raw = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            } catch { return ""; }
        }

        // ---------------- HTTP ----------------

        private static int Send(HttpWebRequest req, out string body) {
            // A WebException that carries a response becomes that status code and body. Only a
            // failure with no response gives 0, with the exception message as the body. Other
            // exception types still propagate.
            try {
                using (var resp = (HttpWebResponse)req.GetResponse()) {
                    body = Read(resp);
                    return (int)resp.StatusCode;
                }
            } catch (WebException ex) {
                var resp = ex.Response as HttpWebResponse;
                if (resp != null) using (resp) { body = Read(resp); return (int)resp.StatusCode; }
                body = ex.Message; return 0;     // нет связи
            }
        }

        private static string Read(HttpWebResponse r) {
            using (var s = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) return s.ReadToEnd();
        }

        /// <summary>
        /// Every call authenticates through the x-apikey header. Upload raises these timeouts
        /// afterwards for its large body.
        /// </summary>
        private static HttpWebRequest Req(string method, string url, string key) {
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.Method = method;
            r.Headers["x-apikey"] = key;
            r.Timeout = 30000;
            r.ReadWriteTimeout = 60000;
            r.Accept = "application/json";
            r.UserAgent = "Vallalin/" + MainForm.Version;
            return r;
        }

        // ---------------- ошибки ----------------

        private static string ErrorText(int http, string body) {
            // The body text is used only when there was no connection; for example, 500 gives the
            // generic message with the number.
            switch (http) {
                case 0:   return "Нет связи с VirusTotal: " + body;
                case 401: return "VirusTotal не принял ключ — проверьте, что он скопирован целиком";
                case 403: return "VirusTotal запретил запрос для этого ключа";
                case 429: return "Лимит бесплатного ключа: не больше 4 проверок в минуту и 500 в день. Подождите минуту";
                default:  return "VirusTotal ответил ошибкой " + http;
            }
        }

        // ---------------- проверка по хэшу ----------------

        public static VtResult Lookup(string key, string sha256) {
            string body;
            int http = Send(Req("GET", Api + "files/" + sha256, key), out body);

            var res = new VtResult { Http = http };
            // Returning without Error lets the caller tell an unknown file apart from a failed
            // request.
            if (http == 404) return res;                      // файла нет — это обычно
            if (http != 200) { res.Error = ErrorText(http, body); return res; }

            // A parse failure keeps Http at 200 but sets Error, so Found becomes false.
            try { Parse(body, res); }
            catch (Exception ex) { res.Error = "Не удалось разобрать ответ VirusTotal: " + ex.Message; }
            return res;
        }

        // разбор готового ответа — для тестов, без обращения к сети
        public static VtResult ParseForTest(string json) {
            // Http is preset to 200 so Found reflects parsing alone. Unlike in Lookup, exceptions
            // from Parse reach the caller.
            var r = new VtResult { Http = 200 };
            Parse(json, r);
            return r;
        }

        private static void Parse(string json, VtResult res) {
            // MaxJsonLength is raised because a full report lists every engine and can exceed the
            // serializer's default limit. A missing or non-object section yields null, which later
            // steps turn into zero or empty text rather than throwing.
            var root  = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as Dictionary<string, object>;
            var data  = Dict(root, "data");
            var attrs = Dict(data, "attributes");
            var stats = Dict(attrs, "last_analysis_stats");

            res.Malicious  = Int(stats, "malicious");
            res.Suspicious = Int(stats, "suspicious");
            res.Undetected = Int(stats, "undetected");
            res.Harmless   = Int(stats, "harmless");

            long ts = Long(attrs, "last_analysis_date");
            // last_analysis_date is Unix seconds; for example, 86400 becomes 2 January 1970 00:00
            // UTC and is then converted to local time.
            if (ts > 0) res.Date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(ts).ToLocalTime();

            res.Type  = Str(attrs, "type_description");
            res.Name  = Str(attrs, "meaningful_name");
            res.Label = Str(Dict(attrs, "popular_threat_classification"), "suggested_threat_label");

            var results = Dict(attrs, "last_analysis_results");
            if (results != null)
                foreach (var kv in results) {
                    // An entry that is not an object gives null; the engine is still added, with
                    // its dictionary key as the name and empty category and result.
                    var e = kv.Value as Dictionary<string, object>;
                    res.Engines.Add(new VtEngine {
                        Name = Str(e, "engine_name") != "" ? Str(e, "engine_name") : kv.Key,
                        Category = Str(e, "category"),
                        Result = Str(e, "result")
                    });
                }
        }

        // ---------------- отправить файл ----------------

        /// Загружает файл в VirusTotal. Возвращает id анализа или null.
        /// Больше 32 МБ этот адрес не принимает.
        ///
        /// Отправляется вручную: тело большого файла не собирается в памяти
        /// целиком, а идёт кусками — иначе память разом раздувается вдвое.
        /// Длина тела известна заранее: заголовки собраны до отправки,
        /// размер файла берётся с диска.
        public static string Upload(string key, string path, out string error) {
            error = null;
            // A random GUID in the boundary makes it unlikely to occur inside the file bytes.
            string b = "----vallalin" + Guid.NewGuid().ToString("N");

            var req = Req("POST", Api + "files", key);
            req.ContentType = "multipart/form-data; boundary=" + b;
            // Without write buffering, ContentLength must be set before GetRequestStream, so the
            // size is computed first.
            req.AllowWriteStreamBuffering = false;       // тело большое — не в память
            req.SendChunked = false;                     // отправляем с заранее известной длиной
            req.Timeout = 300000;                        // 5 минут — хватает и на медленной связи
            req.ReadWriteTimeout = 300000;

            // Quotes are removed because the name is placed inside the quoted filename parameter
            // of head.
            string fileName = Path.GetFileName(path).Replace("\"", "");
            byte[] head = Encoding.UTF8.GetBytes("--" + b + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + b + "--\r\n");

            try {
                long size = new FileInfo(path).Length;
                // The stream must receive exactly this many bytes; for example, a 1000-byte file
                // with a 150-byte head and a 50-byte tail declares 1200.
                req.ContentLength = head.Length + size + tail.Length;
                using (Stream rs = req.GetRequestStream())
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    rs.Write(head, 0, head.Length);
                    fs.CopyTo(rs);                               // и файлы, занятые работой, отдаём
                    rs.Write(tail, 0, tail.Length);
                }
            } catch (Exception ex) { error = "Не удалось отправить файл: " + ex.Message; return null; }

            string body;
            int http;
            try { http = Send(req, out body); }
            catch (Exception ex) {
                error = "Не удалось получить ответ VirusTotal: " + ex.Message;
                return null;
            }
            if (http != 200) { error = ErrorText(http, body); return null; }

            try {
                var root = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
                // Returns an empty string, not null, when the response lacks data.id.
                return Str(Dict(root, "data"), "id");
            } catch (Exception ex) { error = "Не удалось разобрать ответ VirusTotal: " + ex.Message; return null; }
        }

        /// true, когда файл просканирован. VirusTotal отдаёт готовый разбор не сразу.
        public static bool AnalysisDone(string key, string id, out string error) {
            error = null;
            string body;
            // id is the value returned by Upload. Any status other than completed, including
            // unparsable JSON, gives false with error left null, the same as an analysis still in
            // progress.
            int http = Send(Req("GET", Api + "analyses/" + id, key), out body);
            if (http != 200) { error = ErrorText(http, body); return false; }
            try {
                var root = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
                return Str(Dict(Dict(root, "data"), "attributes"), "status") == "completed";
            } catch { return false; }
        }

        // ---------------- разбор ответа ----------------

        private static Dictionary<string, object> Dict(Dictionary<string, object> d, string k) {
            // Returns null for a null dictionary, a missing key or a non-object value, so calls
            // can be chained without checks.
            object v;
            return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
        }
        private static string Str(Dictionary<string, object> d, string k) {
            object v;
            return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
        }
        private static int Int(Dictionary<string, object> d, string k) { return (int)Long(d, k); }
        private static long Long(Dictionary<string, object> d, string k) {
            object v;
            // Missing, null or non-numeric values give 0. Convert.ToInt64 accepts the int, long or
            // decimal values the serializer produces.
            if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            try { return Convert.ToInt64(v); } catch { return 0; }
        }

        public static string Verdict(VtEngine e) {
            switch (e.Category) {
                case "malicious":          return string.IsNullOrEmpty(e.Result) ? "Угроза" : e.Result;
                case "suspicious":         return "Подозрительный" + (string.IsNullOrEmpty(e.Result) ? "" : ": " + e.Result);
                case "undetected":         return "Чисто";
                case "harmless":           return "Безопасен";
                case "type-unsupported":   return "Не проверяет такие файлы";
                case "timeout":
                case "confirmed-timeout":  return "Не успел проверить";
                case "failure":            return "Ошибка проверки";
                default:                   return e.Category;
            }
        }

        // сначала угроза, потом те, кого знают все
        private static readonly string[] Popular = {
            "ESET-NOD32", "Kaspersky", "DrWeb", "Microsoft", "BitDefender", "Avast", "AVG", "Malwarebytes",
            "Sophos", "Symantec", "TrendMicro", "Avira", "Panda", "F-Secure", "McAfee", "Yandex"
        };
        /// <summary>
        /// A lower rank sorts first. The category sets the thousands (0 malicious, 1 suspicious, 2
        /// undetected or harmless, 3 other), and the position in Popular sets the remainder, with
        /// unlisted engines counted as 99. For example, a malicious Kaspersky result ranks 1, and
        /// an undetected unlisted engine ranks 2099.
        /// </summary>
        public static int Rank(VtEngine e) {
            int cat = e.Category == "malicious" ? 0 : e.Category == "suspicious" ? 1 : (e.Category == "undetected" || e.Category == "harmless") ? 2 : 3;
            int pop = Array.IndexOf(Popular, e.Name);
            if (pop < 0) pop = 99;
            return cat * 1000 + pop;
        }
    }
}
