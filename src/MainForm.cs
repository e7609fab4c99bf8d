/*
 * The main window of a Windows Forms protection dashboard. The constructor builds a left
 * navigation rail and a host panel. BuildHome then creates its page through NewPage, which
 * registers the page under a key and adds it to host. ShowPage switches pages by showing only the
 * one registered under the chosen key, remembers the last antivirus tab in settings, and loads
 * some page data on demand. Row, MkLabel, MkWrap, MkFlow and MkListCard stack controls in
 * single-column tables, and controls tagged "wrap" are re-capped to the page width on every
 * layout. Ago and ModeText turn raw status values into display text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Vallalin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shown at the bottom of the side rail as "Версия " followed by this value.
        /// </summary>
        public const string Version = "1.0.1";
        private const string TempExclText = "Временное исключение ставится само, когда файл восстанавливают из карантина, и снимается примерно через 2 суток. Убрать его раньше Windows не позволяет — даже администратору.";
        /// <summary>
        /// Win32 device-change message identifier and its volume-arrival codes, with the values
        /// defined in the Windows SDK headers.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVTYP_VOLUME = 2;
        private const string OnlySubDefault = "Скрывает стандартный значок и уведомления защиты Windows — вы видите только Дозор";
        private const string PuaSub = "Блокирует рекламные «оптимизаторы», тулбары и установщики, которые ставят лишнее";
        private const string CfaSub = "Незнакомые программы не смогут менять «Документы», «Рабочий стол» и «Изображения». Если помешает нужной программе — Дозор спросит";
        private const string AdsSub = "Через бесплатный AdGuard DNS: реклама и слежка не загружаются во всех браузерах и программах. Рекламу на YouTube так не убрать";

        /// <summary>
        /// Holds the remembered antivirus tab under the key "AvTab", which ShowPage reads and
        /// writes.
        /// </summary>
        private readonly Settings cfg = new Settings();
        private NotifyIcon tray;
        private ToolStripMenuItem miQuick;
        private ToolStripMenuItem miUpdate;
        private Panel side;
        private Panel host;
        private readonly List<NavButton> navs = new List<NavButton>();
        /// <summary>
        /// Keyed by page name; each value is the control ShowPage toggles, which is the scroll
        /// wrapper for scrolling pages and the table itself otherwise.
        /// </summary>
        private readonly Dictionary<string, Control> pages = new Dictionary<string, Control>();
        /// <summary>
        /// Key of the visible page, empty until the constructor's first ShowPage call;
        /// drag-and-drop uses it to decide what to do with dropped files.
        /// </summary>
        private string current = "";
        private DefStatus st;
        /// <summary>
        /// One tray icon per state index 0 to 2, created once in the constructor.
        /// </summary>
        private readonly Icon[] trayIcons = new Icon[3];
        private bool exiting;
        private Banner homeBanner;
        private InfoList homeInfo;
        private FlatButton homeFix;
        private FlatButton homeQuick;
        private FlatButton homeUpdate;
        private FlatButton homePause;
        private FlatButton homeResume;
        private FlatButton homeInstall;
        private FlatButton homeInstallDone;
        private ContextMenuStrip pauseMenu;
        private OptionCard cQuick;
        private OptionCard cFull;
        private OptionCard cFolder;
        private OptionCard cFile;
        private Card scanBox;
        private Label scanTitle;
        private Label scanTime;
        private ActivityBar scanBar;
        private FlatButton scanStop;
        private Banner scanResult;
        private Card scanListCard;
        private ListView scanList;
        private MpJob scanJob;
        private DateTime scanStart;
        private int scanType;
        private string scanPath;
        private readonly Queue<KeyValuePair<int, string>> pending = new Queue<KeyValuePair<int, string>>();
        private InfoList updInfo;
        private FlatButton updBtn;
        private ActivityBar updBar;
        private Label updMsg;
        private MpJob updJob;
        private ListView qList;
        private Label qMsg;
        private FlatButton qRestore;
        private FlatButton qReload;
        private List<QItem> qItems = new List<QItem>();
        private ListView jList;
        private Label jMsg;
        private InfoList vtInfo;
        private FlatButton vtOpen;
        private FlatButton vtCopy;
        private FlatButton vtPick;
        private FlatButton vtUpload;
        private FlatButton vtKeySave;
        private FlatButton vtKeyHelp;
        private FlatButton vtKeyChange;
        private Label vtMsg;
        private Label vtKeyState;
        private TextBox vtKeyBox;
        private FlowLayoutPanel vtKeyEdit;
        private FlowLayoutPanel vtKeyDone;
        private Banner vtBanner;
        private Card vtListCard;
        private ListView vtList;
        private string vtHash;
        private string vtPath;
        private long vtSize;
        private bool vtBusy;
        private ComboBox sUsb;
        private UpdateInfo pendingUpdate;
        private bool updBusy;
        private DateTime startedAt = DateTime.Now;
        private ToggleSwitch sAuto;
        private ToggleSwitch sMenu;
        private ToggleSwitch sOnly;
        private bool loadingSettings;
        private readonly System.Windows.Forms.Timer clock = new System.Windows.Forms.Timer();
        private System.Threading.Timer poll;
        private DateTime lastSeen = DateTime.MinValue;
        private int polling;
        private string balloonPage;
        private TabStrip avTabs;
        /// <summary>
        /// The inner table of each page, kept separately from pages so padding can be changed even
        /// when the visible holder is a scroll wrapper.
        /// </summary>
        private readonly Dictionary<string, TableLayoutPanel> pageTables = new Dictionary<string, TableLayoutPanel>();
        private int lastLevel = -1;
        private bool imodeBusy;
        private bool pauseBusy;
        private ListView xList;
        private Label xMsg;
        private FlatButton xShow;
        private FlatButton xAddFolder;
        private FlatButton xAddFile;
        private FlatButton xAddExt;
        private FlatButton xRemove;
        private bool xLoaded;
        private List<CleanCategory> cleanCats;
        private readonly Dictionary<string, ToggleSwitch> cleanToggles = new Dictionary<string, ToggleSwitch>();
        private readonly Dictionary<string, SettingRow> cleanRows = new Dictionary<string, SettingRow>();
        private SettingsCard cleanCard;
        private FlatButton cleanAnalyze;
        private FlatButton cleanRun;
        private Label cleanMsg;
        private Banner cleanBanner;
        private ActivityBar cleanBar;
        private bool cleanBusy;
        private FlatButton wipeBtn;
        private bool cleanAnalyzed;
        private Banner sbxBanner;
        private FlowLayoutPanel sbxTools;
        private FlatButton sbxInstall;
        private FlatButton sbxRunSel;
        private FlatButton sbxHideBtn;
        private Label sbxMsg;
        private Card sbxListCard;
        private ListView sbxList;
        private bool sbxBusy;
        private bool sbxLoading;
        private SettingsCard sbxCard;
        private SettingRow sbxHideRow;
        private ToggleSwitch sbxBorder;
        private ToggleSwitch sbxMotw;
        private ColorPicker sbxColor;
        private SettingRow sbxColorRow;
        private SandboxBorder sbxBorderWin;
        private readonly Dictionary<char, DateTime> usbSeen = new Dictionary<char, DateTime>();
        private SettingsCard cardProt;
        private SettingsCard cardScan;
        private SettingsCard cardWin;
        private SettingRow rOnly;
        private SettingRow rSched;
        private SettingRow rUpd;
        private ComboBox cThreat;
        private FlatButton verBtn;
        private SettingRow rSbx;
        private FlatButton sbxRowBtn;
        private SbieRelease pendingSbie;
        private bool sbieChecking;
        private bool onlyBusy;
        private System.Threading.Timer statusTimer;
        private System.Diagnostics.Eventing.Reader.EventLogWatcher evw;
        private int pollAgain;
        private string journalSig;
        private List<Detection> lastDetections = new List<Detection>();
        private readonly Queue<string> liveQueue = new Queue<string>();
        private DecisionForm liveForm;
        private string liveKey;
        private bool decisionOpen;
        private readonly Queue<Action> decisionQueue = new Queue<Action>();
        private ToggleSwitch sPua;
        private ToggleSwitch sCfa;
        private SettingRow rPua;
        private SettingRow rCfa;
        private bool guardBusy;
        private System.Diagnostics.Eventing.Reader.EventLogWatcher cfaWatch;
        /// <summary>
        /// Keys that differ only in letter case share one entry here.
        /// </summary>
        private readonly Dictionary<string, DateTime> cfaAsked = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private bool cfaOpen;
        private ComboBox cAds;
        private SettingRow rAds;
        private bool adsBusy;
        private ListView suList;
        private Label suMsg;
        private FlatButton suReload;
        private FlatButton suVt;
        private FlatButton suOpen;
        private FlatButton suToggle;
        private List<StartupItem> suItems = new List<StartupItem>();
        private bool suLoaded;
        private bool suBusy;
        private ToolStripMenuItem miPause;
        private ToolStripMenuItem miResume;
        private ToolStripMenuItem miSbx;
        private ToolStripMenuItem miInstall;
        private ToolStripMenuItem miInstallDone;
        private string introPending;

        public MainForm()
        {
            Text = "Дозор — антивирус";
            Font = Theme.F(10f);
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg;
            ClientSize = new Size(Theme.S(1060), Theme.S(720));
            MinimumSize = new Size(Theme.S(860), Theme.S(600));
            StartPosition = FormStartPosition.CenterScreen;
            AllowDrop = true;
            // Each icon uses the system small-icon width and Theme.StateColor of its index; index
            // 0 passes 0 as the last argument and indexes 1 and 2 pass 1.
            for (int i = 0; i < 3; i++) trayIcons[i] = Icons.MakeIcon(SystemInformation.SmallIconSize.Width, Theme.StateColor(i), i == 0 ? 0 : 1);
            Icon = Icons.MakeIcon(Theme.S(32), Theme.Green, 0);
            // The generated green icon stays only if extracting the executable's own icon throws,
            // because the failure is swallowed.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // The rail must exist before it is added below, and host must exist before any page
            // builder runs, because NewPage adds every page to host.
            BuildSide();
            host = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            Controls.Add(host);
            Controls.Add(side);
            // WinForms docks controls from the back of the z-order forward; bringing host to the
            // front makes it dock last, so its Fill takes only the space the left rail leaves.
            host.BringToFront();

            BuildHome();
            BuildScan();
            BuildUpdate();
            BuildQuarantine();
            BuildJournal();
            BuildExcl();
            BuildStartup();
            BuildVt();
            BuildSandbox();
            BuildClean();
            BuildSettings();
            // Runs after all pages exist because it adjusts padding on tables already in
            // pageTables; until then avTabs is null, which ShowPage checks for.
            BuildAvTabs();

            // Called only after every page is registered, so all pages but home end up hidden.
            ShowPage("home");

            // Fires OnClock once a second on the UI thread.
            clock.Interval = 1000;
            clock.Tick += delegate { OnClock(); };
            clock.Start();

            DragEnter += delegate(object s, DragEventArgs e)
            {
                // Only file drops get the Copy effect; any other data keeps the default effect and
                // cannot be dropped.
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
            };
            DragDrop += delegate(object s, DragEventArgs e)
            {
                // On the vt page only the first dropped file is hashed. On the sbx page, when
                // Sandbox.Installed is true, each path that File.Exists accepts is run and folders
                // are skipped. Anywhere else the scan page opens and each path gets StartScan(3,
                // path), so dropping two files on the journal page starts two scans.
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files == null || files.Length == 0) return;
                if (current == "vt") { HashFile(files[0]); return; }
                if (current == "sbx" && Sandbox.Installed) { foreach (string f in files) if (File.Exists(f)) SbxRun(f, null); return; }
                ShowPage("scan");
                foreach (string f in files) StartScan(3, f);
            };
            // Reading Handle forces the window handle to be created here rather than on first
            // show, so the form can receive window messages while it is still hidden.
            _ = Handle;
        }

        private void BuildSide()
        {
            // The rail width also sets each nav button's width below.
            side = new Panel { Dock = DockStyle.Left, Width = Theme.S(236), BackColor = Theme.Side };
            var head = new SideHeader { Dock = DockStyle.Top };
            // Each entry is key, icon glyph and caption; the key is what ShowPage receives when
            // the button is clicked.
            string[][] items = new string[][]
            {
                new string[] { "home", "\uE80F", "Главная" },
                new string[] { "scan", "\uE721", "Проверка" },
                new string[] { "av", "\uEA18", "Антивирус" },
                new string[] { "sbx", "\uE7B8", "Песочница" },
                new string[] { "clean", "\uE74D", "Очистка диска" },
                new string[] { "settings", "\uE713", "Настройки" }
            };
            // Buttons stack downward from just below the header, each placed at the running y,
            // which then grows by that button's height.
            int y = head.Height + Theme.S(8);
            foreach (string[] it in items)
            {
                var b = new NavButton(it[0], it[1], it[2])
                {
                    Location = new Point(0, y),
                    Width = side.Width,
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
                };
                // The key is copied into a local so each click handler captures the string for its
                // own button.
                string key = it[0];
                b.Click += delegate { ShowPage(key); };
                navs.Add(b);
                side.Controls.Add(b);
                y += b.Height;
            }
            var ver = new Label
            {
                Text = "Версия " + Version,
                ForeColor = Color.FromArgb(110, 124, 138),
                Font = Theme.F(8.5f),
                AutoSize = true,
                BackColor = Theme.Side,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            // The header is added after the buttons, and its Top dock keeps it above them.
            side.Controls.Add(head);
            side.Controls.Add(ver);
            // The label's position is set only here, so it is placed once the rail first gets a
            // size and follows the bottom edge on every later resize.
            side.Resize += delegate { ver.Location = new Point(Theme.S(22), side.Height - Theme.S(34)); };
        }

        private void BuildAvTabs()
        {
            // Starts hidden; ShowPage shows it only while an antivirus page is active.
            avTabs = new TabStrip { Dock = DockStyle.Top, Visible = false };
            avTabs.AddTab("journal", "Журнал угроз");
            avTabs.AddTab("quarantine", "Карантин");
            avTabs.AddTab("vt", "VirusTotal");
            avTabs.AddTab("excl", "Исключения");
            avTabs.AddTab("startup", "Автозагрузка");
            avTabs.AddTab("update", "Обновление баз");
            avTabs.TabClicked += delegate(string k) { ShowPage(k); };
            host.Controls.Add(avTabs);
            // Pages under the tab strip get a top padding argument of 16 instead of the 28 set by
            // NewPage; keys with no registered table are skipped by TryGetValue.
            foreach (string k in AvKeys)
            {
                TableLayoutPanel t;
                if (pageTables.TryGetValue(k, out t)) t.Padding = new Padding(Theme.S(34), Theme.S(16), Theme.S(34), Theme.S(28));
            }
        }

        private void ShowPage(string key)
        {
            // The side "av" button opens the last remembered antivirus tab, or "journal" if none
            // is stored yet.
            if (key == "av") key = cfg.Get("AvTab", "journal");
            bool av = Array.IndexOf(AvKeys, key) >= 0;
            // For example, choosing the Quarantine tab stores "quarantine", so a later click on
            // the side "av" button returns to it.
            if (av) cfg.Set("AvTab", key);
            // avTabs is null until BuildAvTabs runs, so calls made before that skip the tab strip.
            if (avTabs != null) { avTabs.Visible = av; avTabs.Selected = key; }
            current = key;
            // Any antivirus sub-page highlights the single "av" side button.
            foreach (NavButton b in navs) b.Selected = b.Key == (av ? "av" : key);
            // Exactly one page stays visible; a key with no registered page hides them all.
            foreach (var kv in pages) kv.Value.Visible = kv.Key == key;
            // Quarantine reloads only while its item list is empty, journal and sandbox reload on
            // every visit, and excl and startup load only while their loaded flags are false.
            if (key == "quarantine" && qItems.Count == 0) LoadQuarantine();
            if (key == "journal") LoadJournal();
            if (key == "excl" && !xLoaded) LoadExcl(false);
            if (key == "startup" && !suLoaded) LoadStartup();
            if (key == "sbx") LoadSandbox();
        }

        /// <summary>
        /// With scroll set, the table docks to the top, sizes itself to its rows and sits inside an
        /// auto-scrolling panel that becomes the page. Without scroll, the table fills host and is
        /// itself the page.
        /// </summary>
        private TableLayoutPanel NewPage(string key, string title, string subtitle, bool scroll = true)
        {
            int pad = Theme.S(28);
            var t = new TableLayoutPanel
            {
                Dock = scroll ? DockStyle.Top : DockStyle.Fill,
                ColumnCount = 1,
                BackColor = Theme.Bg,
                Visible = scroll,
                AutoSize = scroll,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(Theme.S(34), pad, Theme.S(34), Theme.S(28)),
                GrowStyle = TableLayoutPanelGrowStyle.AddRows
            };
            Control holder = t;
            if (scroll)
            {
                var wrap = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg, Visible = false };
                wrap.Controls.Add(t);
                holder = wrap;
            }
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Without a subtitle the title keeps a larger gap below it, standing in for the
            // spacing the subtitle row would add.
            Row(t, MkLabel(title, Theme.F(19f, true), Theme.Text), subtitle == null ? Theme.S(18) : Theme.S(4));
            if (subtitle != null) Row(t, MkWrap(subtitle, Theme.F(10.5f), Theme.Muted), Theme.S(20));
            // On each layout, every child tagged "wrap" gets a maximum width equal to the client
            // width minus horizontal padding and a small margin, so auto-sized labels and flows
            // wrap at the page edge. The width is reassigned only when it changed, and never drops
            // below 100; if the computed width is 60, the cap becomes 100.
            t.Layout += delegate
            {
                int w = t.ClientSize.Width - t.Padding.Horizontal - Theme.S(4);
                foreach (Control c in t.Controls) if (c.Tag as string == "wrap" && c.MaximumSize.Width != w) c.MaximumSize = new Size(Math.Max(100, w), 0);
            };
            // Reusing a key replaces the earlier entry in both dictionaries, but the earlier
            // control stays in host.
            pages[key] = holder;
            pageTables[key] = t;
            host.Controls.Add(holder);
            return t;
        }

        // fill — для строчки, которую страница отдаёт под список
        private static Control Row(TableLayoutPanel t, Control c, int gap, bool fill = false)
        {
            // The gap becomes the control's bottom margin, which spaces it from the next row.
            c.Margin = new Padding(0, 0, 0, gap);
            // Labels, flow panels, check boxes and radio buttons keep their natural height and are
            // only anchored left and right; other controls are also anchored to the top.
            bool stretch = !(c is Label || c is FlowLayoutPanel || c is CheckBox || c is RadioButton);
            c.Anchor = AnchorStyles.Left | AnchorStyles.Right | (stretch ? AnchorStyles.Top : 0) | (fill ? AnchorStyles.Bottom : 0);
            // Each call appends one new last row: percent-sized and bottom-anchored when fill is
            // set so it takes the remaining height, auto-sized otherwise.
            t.RowCount++;
            t.RowStyles.Add(fill ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.AutoSize));
            t.Controls.Add(c, 0, t.RowCount - 1);
            return c;
        }

        private static Label MkLabel(string text, Font f, Color c)
        {
            return new Label { Text = text, Font = f, ForeColor = c, AutoSize = true, BackColor = Color.Transparent };
        }

        private static Label MkWrap(string text, Font f, Color c)
        {
            Label l = MkLabel(text, f, c);
            l.Tag = "wrap";
            // 600 is only a starting cap; NewPage's layout handler replaces it with the page
            // width.
            l.MaximumSize = new Size(600, 0);
            return l;
        }

        private static FlowLayoutPanel MkFlow(params Control[] items)
        {
            // The "wrap" tag lets NewPage cap the panel's width, so its buttons flow onto a new
            // line when the page is narrow.
            var f = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Tag = "wrap"
            };
            foreach (Control c in items)
            {
                // Only FlatButtons get right and bottom spacing; other controls keep their own
                // margins.
                if (c is FlatButton) c.Margin = new Padding(0, 0, Theme.S(10), Theme.S(8));
                f.Controls.Add(c);
            }
            return f;
        }

        private static Card MkListCard(out ListView lv, params string[] cols)
        {
            var card = new Card { Padding = new Padding(Theme.S(10), Theme.S(8), Theme.S(10), Theme.S(8)) };
            var l = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                BorderStyle = BorderStyle.None,
                Dock = DockStyle.Fill,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Font = Theme.F(9.5f),
                HideSelection = false,
                MultiSelect = false
            };
            foreach (string c in cols)
            {
                // Each column spec is "header|width", for example "Name|200", which gives a "Name"
                // column whose width is Theme.S(200); a spec without '|' or with a non-numeric
                // width throws.
                string[] parts = c.Split('|');
                l.Columns.Add(parts[0], Theme.S(int.Parse(parts[1])));
            }
            // The last column is refit on every resize so the list fills the card's width.
            l.Resize += delegate { FitLastColumn(l); };
            card.Controls.Add(l);
            lv = l;
            return card;
        }

        private static void FitLastColumn(ListView l)
        {
            // The last column gets the client width minus the other columns and 2. With a width of
            // 600 and other columns of 200 and 150, it becomes 248. The change applies only when
            // the result exceeds 80; otherwise the old width stays.
            if (l.Columns.Count == 0) return;
            int used = 0;
            for (int i = 0; i < l.Columns.Count - 1; i++) used += l.Columns[i].Width;
            int w = l.ClientSize.Width - used - 2;
            if (w > 80) l.Columns[l.Columns.Count - 1].Width = w;
        }

        private void BuildHome()
        {
            TableLayoutPanel t = NewPage("home", "Состояние защиты", null);

            homeBanner = new Banner();
            // Placeholder state shown until real protection status replaces it.
            homeBanner.Set(3, "Проверяю состояние…", "Проверяю защиту компьютера");
            Row(t, homeBanner, Theme.S(18));

            homeInfo = new InfoList();
            Row(t, homeInfo, Theme.S(18));

            homeQuick = new FlatButton("Быстрая проверка", false);
            homeQuick.Click += delegate { ShowPage("scan"); StartScan(1, null); };
            homeUpdate = new FlatButton("Обновить базы", true);
            homeUpdate.Click += delegate { ShowPage("update"); StartUpdate(); };
            // The repair, resume and install-done buttons start hidden. Putting them first in the
            // button row makes them lead it once shown.
            homeFix = new FlatButton("Починить защиту", false);
            homeFix.Color = Theme.Red;
            homeFix.Visible = false;
            homeFix.Click += delegate { OpenRepair(); };
            pauseMenu = new ContextMenuStrip { Font = Theme.F(10f) };
            // DoPause receives the minutes as text ("10", "30", "60") or "restart" for the
            // until-reboot choice.
            pauseMenu.Items.Add("на 10 минут", null, delegate { DoPause("10"); });
            pauseMenu.Items.Add("на 30 минут", null, delegate { DoPause("30"); });
            pauseMenu.Items.Add("на 1 час", null, delegate { DoPause("60"); });
            pauseMenu.Items.Add("до перезагрузки компьютера", null, delegate { DoPause("restart"); });
            homePause = new FlatButton("Приостановить защиту", true);
            // The menu opens directly below the pause button.
            homePause.Click += delegate { pauseMenu.Show(homePause, new Point(0, homePause.Height)); };
            homeResume = new FlatButton("Включить защиту сейчас", false);
            homeResume.Color = Theme.Amber;
            homeResume.Visible = false;
            homeResume.Click += delegate { DoResume(); };

            homeInstall = new FlatButton("Режим установки", true);
            homeInstall.Click += delegate { StartInstallMode(); };
            homeInstallDone = new FlatButton("Готово, проверять снова", false);
            homeInstallDone.Color = Theme.Amber;
            homeInstallDone.Visible = false;
            homeInstallDone.Click += delegate { StopInstallMode(true); };

            Row(t, MkFlow(homeFix, homeResume, homeInstallDone, homeQuick, homeUpdate, homeInstall, homePause), Theme.S(18));

            Row(t, MkWrap("Постоянная защита проверяет каждый открываемый файл, а базы обновляются сами несколько раз в день. Здесь видно состояние защиты, отсюда можно запустить проверку и обновить базы.",
                Theme.F(9.5f), Theme.Muted), 0);
        }

        private static string Ago(DateTime d)
        {
            // DateTime.MinValue or any year before 2000 means the action never happened.
            if (d == DateTime.MinValue || d.Year < 2000) return "не проводилась";
            DateTime today = DateTime.Today;
            // Only calendar dates are compared with the local DateTime.Today; a time from
            // yesterday at 14:05 gives "вчера в 14:05", and anything older gives the full
            // day.month.year date plus the time.
            if (d.Date == today) return "сегодня в " + d.ToString("HH:mm");
            if (d.Date == today.AddDays(-1)) return "вчера в " + d.ToString("HH:mm");
            return d.ToString("dd.MM.yyyy") + " в " + d.ToString("HH:mm");
        }

        private static string ModeText(string m)
        {
            // Known mode strings map to Russian text, so "Passive Mode" gives "пассивный". Null or
            // empty gives "неизвестен", and any other string is returned unchanged.
            switch (m)
            {
                case "Normal": return "обычный";
                case "Passive Mode": return "пассивный";
                case "SxS Passive Mode": return "пассивный (рядом с другим антивирусом)";
                case "EDR Block Mode": return "только блокировка";
                default: return string.IsNullOrEmpty(m) ? "неизвестен" : m;
            }
        }
    }
}
