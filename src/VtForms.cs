using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Vallalin
{
    /// <summary>
    /// Быстрая проверка одного файла в VirusTotal в небольшом окне (из автозагрузки, из меню
    /// файлов, из Дозора). key — ключ VirusTotal; пустой — окно просит сохранить его в Дозоре.
    /// </summary>
    internal class VtQuickForm : VallalinDialog
    {
        private readonly string path, key;
        private readonly Label status;
        private readonly Banner banner;
        private readonly ListView engines;
        private readonly FlatButton report;
        private string hash;
        private bool noAutoStart;

        /// <summary>Окно не спрашивает VirusTotal само — результат передают через ShowResult.</summary>
        public bool NoAutoStart { set { noAutoStart = value; } }

        public VtQuickForm(string path, string key) : base("VirusTotal — " + Path.GetFileName(path), 620)
        {
            this.path = path;
            this.key = key ?? "";
            ShowInTaskbar = true;
            AddText(Path.GetFileName(path), Theme.F(13.5f, true), Theme.Text, Theme.S(2));
            AddText(path, Theme.F(9f), Theme.Muted, Theme.S(12));
            banner = new Banner { Location = new Point(Pad, Y), Size = new Size(W - 2 * Pad, Theme.S(96)), Visible = false };
            Controls.Add(banner);
            status = AddText("Считаю отпечаток файла…", Theme.F(10f), Theme.Text, Theme.S(8));
            status.Height = Theme.S(40);
            Y = banner.Bottom + Theme.S(12);
            engines = new ListView { View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, Font = Theme.F(9.5f), Location = new Point(Pad, Y), Size = new Size(W - 2 * Pad, Theme.S(220)) };
            engines.Columns.Add("Антивирус", Theme.S(180));
            engines.Columns.Add("Вердикт", W - 2 * Pad - Theme.S(184));
            Controls.Add(engines);
            Y = engines.Bottom + Theme.S(14);
            report = new FlatButton("Отчёт на сайте", true) { Location = new Point(Pad, Y), Enabled = false };
            report.Click += delegate { if (hash != null) try { Process.Start("https://www.virustotal.com/gui/file/" + hash); } catch { } };
            FlatButton close = new FlatButton("Закрыть", true);
            close.Location = new Point(W - Pad - close.Width, Y);
            close.Click += delegate { Close(); };
            Controls.Add(report);
            Controls.Add(close);
            ClientSize = new Size(W, close.Bottom + Pad);
            Shown += delegate { if (!noAutoStart) Check(); };
        }

        private void Check()
        {
            if (key == "")
            {
                status.ForeColor = Theme.Red;
                status.Text = "Нужен ключ VirusTotal. Сохраните его в Дозоре: «Антивирус» → «VirusTotal» — он бесплатный.";
                return;
            }
            Safe.Run(delegate
            {
                VtResult r;
                try
                {
                    hash = Sandbox.Sha256(path);
                    try { BeginInvoke(new Action(delegate { status.Text = "Спрашиваю VirusTotal…"; })); } catch { }
                    r = VirusTotal.Lookup(key, hash);
                }
                catch (Exception e) { r = new VtResult { Error = "Не удалось прочитать файл: " + e.Message }; }
                try { BeginInvoke(new Action(delegate { ShowResult(r); })); } catch { }
            });
        }

        public void ShowResult(VtResult r)
        {
            int state; string title, sub;
            Verdict(r, out state, out title, out sub);
            if (r.Http == 404 && r.Error == null) sub = "Его ещё никто не проверял. Отправить файл на проверку можно в Дозоре: «Антивирус» → «VirusTotal».";
            banner.Set(state, title, sub);
            banner.Visible = true;
            status.Visible = false;
            FillEngines(engines, r);
            report.Enabled = r.Found && hash != null;
        }

        /// <summary>Вердикт по ответу VirusTotal: состояние плашки, заголовок и пояснение.</summary>
        public static void Verdict(VtResult r, out int state, out string title, out string sub)
        {
            if (r.Error != null) { state = 2; title = "Не получилось проверить"; sub = r.Error; return; }
            if (r.Http == 404)
            {
                state = 3; title = "VirusTotal не знает этот файл";
                sub = "Его ещё никто не проверял. Можно отправить файл на проверку — около 70 антивирусов посмотрят его за пару минут.";
                return;
            }
            string when = r.Date != DateTime.MinValue ? " Проверен " + r.Date.ToString("dd.MM.yyyy") + "." : "";
            if (r.Malicious > 0)
            {
                state = 2; title = "Опасен: угрозу видят " + r.Malicious + " из " + r.Total + " антивирусов";
                sub = (r.Label != "" ? "Чаще всего его называют «" + r.Label + "»." : "Не запускайте его.") + when;
            }
            else if (r.Suspicious > 0)
            {
                state = Banner.Warn; title = "Подозрителен для " + r.Suspicious + " из " + r.Total + " антивирусов";
                sub = "Угрозой его никто не назвал, но и чистым считают не все. Запускайте, только если уверены в источнике." + when;
            }
            else
            {
                state = 0; title = "Чисто: ни один из " + r.Total + " антивирусов не нашёл угроз";
                sub = "Это не гарантия, но хороший знак." + when;
            }
        }

        /// <summary>Список антивирусов: сначала нашедшие угрозу, потом известные; угроза — красным.</summary>
        public static void FillEngines(ListView list, VtResult r)
        {
            System.Collections.Generic.List<VtEngine> sorted = new System.Collections.Generic.List<VtEngine>(r.Engines);
            sorted.Sort(delegate(VtEngine a, VtEngine b) { int c = VirusTotal.Rank(a).CompareTo(VirusTotal.Rank(b)); return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            list.BeginUpdate();
            list.Items.Clear();
            foreach (VtEngine e in sorted)
            {
                ListViewItem li = new ListViewItem(new[] { e.Name, VirusTotal.Verdict(e) });
                if (e.Category == "malicious") li.ForeColor = Theme.Red;
                else if (e.Category == "suspicious") li.ForeColor = Theme.Mix(Theme.Amber, Color.Black, 0.25f);
                list.Items.Add(li);
            }
            list.EndUpdate();
        }
    }

    /// <summary>Подтверждение: файл уйдёт в VirusTotal. Для личных документов предупреждение строже.</summary>
    internal class VtUploadForm : VallalinDialog
    {
        private static readonly string[] Personal = { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".rtf", ".txt", ".jpg", ".jpeg", ".png", ".heic", ".csv", ".kdbx" };

        /// <summary>The user agreed to send the file.</summary>
        public bool Confirmed;

        public VtUploadForm(string path) : base("Отправить файл в VirusTotal", 560)
        {
            bool personal = Array.IndexOf(Personal, Path.GetExtension(path).ToLowerInvariant()) >= 0;
            AddText("Отправить «" + Path.GetFileName(path) + "» в VirusTotal?", Theme.F(13f, true), Theme.Text, Theme.S(8));
            AddText("Файл уйдёт с компьютера целиком. Его проверят около 70 антивирусов, а копия останется у VirusTotal: её смогут скачать компании, которые занимаются безопасностью.",
                Theme.F(10f), Theme.Text, Theme.S(10));
            if (personal)
                AddText("Похоже, это личный документ. Не отправляйте паспорта, договоры, фото и таблицы с личными данными — их смогут прочитать посторонние. Документы такого типа почти никогда не бывают вирусами.",
                    Theme.F(10f, true), Theme.Red, Theme.S(10));
            else
                AddText("Программы и установщики отправлять можно — так делают, когда сомневаются в источнике.", Theme.F(9.5f), Theme.Muted, Theme.S(10));
            Y += Theme.S(6);
            FlatButton send = new FlatButton(personal ? "Всё равно отправить" : "Отправить", personal);
            if (!personal) send.Color = Theme.Blue;
            send.Click += delegate { Confirmed = true; Close(); };
            FlatButton cancel = new FlatButton("Отмена", !personal);
            cancel.Click += delegate { Close(); };
            // For a personal document the safe choice comes first.
            if (personal) AddButtons(cancel, send); else AddButtons(send, cancel);
        }
    }
}
