/*
 * Runs the startup-items tab, the tray menu, the first-run and what's-new flow, and file
 * drag-and-drop. Slow work runs through Safe.Run off the UI thread, and each result comes back to
 * the UI with BeginInvoke. The suBusy flag is shared by loading and toggling startup entries. It
 * stays set from the start of a job until its UI callback runs. ScanWork follows the same pattern:
 * it runs a scan job, then hands the output and any fresh detections to FinishScan.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Vallalin {
 public partial class MainForm : Form {

  // ===== автозагрузка (вкладка «Автозагрузка») ==========================
  void LoadStartup(){
   // suBusy is cleared in FillStartup after the worker posts back, so a repeated Reload click does
   // nothing while a load is running.
   if(suBusy) return; suBusy=true; suReload.Enabled=false;
   suMsg.ForeColor=Theme.Muted; suMsg.Text="Собираю список и проверяю подписи…";
   Safe.Run(delegate{
    List<StartupItem> list;
    // If listing fails, the error is logged and an empty list is passed on, so FillStartup still
    // runs and re-enables Reload.
    try{ list=Autoruns.List(); }catch(Exception ex){ list=new List<StartupItem>(); Installer.LogError(ex); }
    // BeginInvoke moves the fill to the UI thread; any exception it raises (for example, when the
    // form handle is gone) is swallowed.
    try{ BeginInvoke(new Action(delegate{ FillStartup(list); })); }catch{}
   });
  }
  void FillStartup(List<StartupItem> list){
   suBusy=false; suReload.Enabled=true; suLoaded=true; suItems=list;
   suList.BeginUpdate(); suList.Items.Clear();
   int suspect=0,check=0;
   foreach(StartupItem it in list){
    // Level 2 means suspicious, level 1 means needs attention, and any other value means ordinary.
    string lvl=it.Level==2?"Подозрительно":it.Level==1?"Внимание":"Обычная";
    ListViewItem li=new ListViewItem(new string[]{it.Name,it.Publisher==""?"—":it.Publisher,it.Source,it.Enabled?"Включено":"Отключено",lvl});
    li.Tag=it; li.UseItemStyleForSubItems=true;
    if(it.Level==2){ li.ForeColor=Theme.Red; suspect++; }
    else if(it.Level==1){ li.ForeColor=Theme.Mix(Theme.Amber,Color.Black,0.30f); check++; }
    // Disabled entries keep their level colour but blended 45% toward white, so a disabled
    // suspicious entry shows as pale red.
    if(!it.Enabled) li.ForeColor=Theme.Mix(li.ForeColor,Color.White,0.45f);
    suList.Items.Add(li);
   }
   suList.EndUpdate(); FitLastColumn(suList);
   suMsg.ForeColor=suspect>0?Theme.Red:Theme.Muted;
   // Example: 12 entries with 2 suspicious and 1 flagged give a red message with the count 12,
   // "Подозрительных: 2", and "С замечаниями: 1".
   suMsg.Text="Записей: "+list.Count+(suspect>0?". Подозрительных: "+suspect+" — проверьте их в VirusTotal.":". Подозрительного не найдено.")
    +(check>0?" С замечаниями: "+check+".":"")+" Выберите строку, чтобы увидеть подробности.";
   // With a row still selected, this replaces the summary with that entry's reason and command.
   ShowStartupSel();
  }
  void ShowStartupSel(){
   StartupItem it=SelStartup();
   // The VirusTotal and open buttons need the entry's file to exist on disk.
   suVt.Enabled=it!=null && File.Exists(it.File);
   suOpen.Enabled=it!=null && File.Exists(it.File);
   suToggle.Enabled=it!=null && !suBusy;
   suToggle.Text=(it!=null && !it.Enabled)?"Включить":"Отключить";
   // With no selection, the summary written by FillStartup stays in place.
   if(it==null) return;
   suMsg.ForeColor=it.Level==2?Theme.Red:it.Level==1?Theme.Mix(Theme.Amber,Color.Black,0.30f):Theme.Muted;
   suMsg.Text=it.Reason+".  Команда: "+it.Command;
  }
  void ToggleStartup(){
   StartupItem it=SelStartup(); if(it==null || suBusy) return;
   bool enable=!it.Enabled;
   // Confirmation is asked only when disabling an ordinary (level 0) entry; enabling, or disabling
   // a flagged entry, goes straight through.
   if(!enable && it.Level==0 && MessageBox.Show(this,
      "Отключить автозапуск «"+it.Name+"»?\n\nПрограмма останется на компьютере, просто не будет запускаться вместе с Windows. Включить обратно можно здесь же.",
      "Автозагрузка",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
   suBusy=true; suToggle.Enabled=false; suMsg.ForeColor=Theme.Muted;
   // An entry that needs admin rights while the process is not elevated triggers a Windows prompt,
   // so the text asks the user to confirm it.
   suMsg.Text=(it.NeedAdmin && !Defender.IsAdmin)?"Подтвердите запрос Windows…":"Применяю…";
   Safe.Run(delegate{
    string err; bool ok=Autoruns.SetEnabled(it,enable,out err);
    try{ BeginInvoke(new Action(delegate{
     suBusy=false;
     // On failure the error is shown and the button re-enabled; on success the whole list is
     // reloaded, which works because suBusy was just cleared.
     if(!ok){ suMsg.ForeColor=Theme.Red; suMsg.Text="Не получилось: "+err; suToggle.Enabled=true; return; }
     LoadStartup();
    })); }catch{}
   });
  }

  // ===== режим установки =================================================
  HashSet<string> InstallPathsSet(){
   // Paths are stored as one '|'-separated setting; empty pieces are dropped, and comparison
   // ignores case, so "C:\A" and "c:\a" count once.
   return new HashSet<string>(cfg.Get("InstallModePaths","").Split(new char[]{'|'},StringSplitOptions.RemoveEmptyEntries),StringComparer.OrdinalIgnoreCase);
  }
  ContextMenuStrip BuildTrayMenu(){
   ContextMenuStrip m=new ContextMenuStrip(); m.Font=Theme.F(10f,false);
   ToolStripMenuItem open=new ToolStripMenuItem("Открыть Дозор"); open.Font=Theme.F(10f,true);
   open.Click+=delegate{ ShowMain(); };
   m.Items.Add(open);
   m.Items.Add(new ToolStripSeparator());
   miQuick=new ToolStripMenuItem("Быстрая проверка"); miQuick.Click+=delegate{ ShowMain(); ShowPage("scan"); StartScan(1,null); }; m.Items.Add(miQuick);
   miUpdate=new ToolStripMenuItem("Обновить базы"); miUpdate.Click+=delegate{ StartUpdate(); }; m.Items.Add(miUpdate);
   miSbx=new ToolStripMenuItem("Запустить в песочнице…"); miSbx.Click+=delegate{ using(OpenFileDialog d=new OpenFileDialog{Title="Какую программу запустить в песочнице?",Filter="Программы и ярлыки|*.exe;*.lnk;*.bat;*.cmd;*.msi|Все файлы|*.*"}) if(d.ShowDialog()==DialogResult.OK) SbxRun(d.FileName,null); }; m.Items.Add(miSbx);
   ToolStripMenuItem clean=new ToolStripMenuItem("Очистка диска"); clean.Click+=delegate{ ShowMain(); ShowPage("clean"); }; m.Items.Add(clean);
   m.Items.Add(new ToolStripSeparator());
   miPause=new ToolStripMenuItem("Приостановить защиту");
   miPause.DropDownItems.Add("на 10 минут",null,delegate{ DoPause("10"); });
   miPause.DropDownItems.Add("на 30 минут",null,delegate{ DoPause("30"); });
   miPause.DropDownItems.Add("на 1 час",null,delegate{ DoPause("60"); });
   miPause.DropDownItems.Add("до перезагрузки компьютера",null,delegate{ DoPause("restart"); });
   m.Items.Add(miPause);
   miResume=new ToolStripMenuItem("Включить защиту сейчас"); miResume.Click+=delegate{ DoResume(); }; m.Items.Add(miResume);
   miInstall=new ToolStripMenuItem("Режим установки…"); miInstall.Click+=delegate{ ShowMain(); ShowPage("home"); StartInstallMode(); }; m.Items.Add(miInstall);
   miInstallDone=new ToolStripMenuItem("Выключить режим установки"); miInstallDone.Click+=delegate{ StopInstallMode(true); }; m.Items.Add(miInstallDone);
   m.Items.Add(new ToolStripSeparator());
   ToolStripMenuItem exit=new ToolStripMenuItem("Выход"); exit.Click+=delegate{ ExitApp(); }; m.Items.Add(exit);
   // Item visibility is recomputed every time the menu opens, from the current status st, the
   // pause state and the install-mode state.
   m.Opening+=delegate{
    string t; bool paused=(st!=null && st.Ok && PauseActive(st.RealTime,out t));
    string imt; bool inst=InstallModeActive(out imt);
    bool normal=(st!=null && st.Ok && !st.OtherAvMode);
    miResume.Visible=paused;
    // Because normal is tested first, st.Tamper is read only when st is non-null.
    miPause.Visible=normal && !paused && !inst && !st.Tamper;
    miPause.Enabled=!pauseBusy;
    miInstall.Visible=normal && !paused && !inst;
    miInstall.Enabled=!imodeBusy;
    miInstallDone.Visible=inst;
    miInstallDone.Text=inst?"Выключить режим установки ("+imt.ToLowerInvariant()+")":"Выключить режим установки";
    miInstallDone.Enabled=!imodeBusy;
    miSbx.Visible=Sandbox.Installed;
   };
   return m;
  }

  // ===== «что нового» ====================================================
  void DetectIntro(){
   string sv=cfg.Get("SeenVersion","");
   // An empty SeenVersion with OnlyModeApplied unset marks a first run; the flag is saved at once
   // so the first-run dialog is queued only once.
   if(sv=="" && !cfg.GetB("OnlyModeApplied",false)){ cfg.Set("OnlyModeApplied",true); introPending="first"; return; }
   // On a version change, the what's-new dialog is queued only if there is news since the old
   // version; otherwise the new version is recorded silently.
   if(sv!=Version){ if(WhatsNewForm.HasNews(sv)) introPending=sv; else cfg.Set("SeenVersion",Version); }
  }
  void ShowIntroIfPending(){
   // The intro waits until the form is visible. It clears introPending and saves SeenVersion
   // before any dialog opens, so it shows once.
   if(introPending==null || !Visible) return;
   string mode=introPending; introPending=null;
   cfg.Set("SeenVersion",Version);
   if(mode!="first"){
    using(WhatsNewForm wf=new WhatsNewForm(mode)) wf.ShowDialog(this);
    return;
   }
   // Checkbox values are copied out before the form is disposed.
   bool go,only,pua,cfa,usb,auto;
   using(FirstRunForm f=new FirstRunForm()){
    f.ShowDialog(this);
    go=f.Confirmed; only=f.Only.Checked; pua=f.Pua.Checked; cfa=f.Cfa.Checked; usb=f.Usb.Checked; auto=f.Auto.Checked;
   }
   // Cancelling applies nothing, but SeenVersion is already saved, so the dialog does not return.
   if(!go) return;
   cfg.Set("UsbMode",usb?"ask":"off");
   // Autostart is turned on when either the autostart box or the "only" box is checked.
   try{ Integration.AutoStart=auto?true:only; }catch{}
   if(only) cfg.Set("Notify",true);
   LoadSettings();
   Dictionary<string,string> prefs=new Dictionary<string,string>();
   prefs["pua"]=pua?"1":"0"; prefs["cfa"]=cfa?"1":"0";
   // The "only" preference is sent only when it differs from the current Defender UI state.
   if(only!=Defender.DefenderUiHidden) prefs["only"]=only?"1":"0";
   Safe.Run(delegate{
    // ApplyPrefs runs off the UI thread; a non-null result is an error message, and settings are
    // reloaded either way.
    string err=Guard.ApplyPrefs(prefs);
    try{ BeginInvoke(new Action(delegate{
     LoadSettings(); LoadGuard();
     if(err!=null) MessageBox.Show(this,"Часть настроек применить не получилось: "+err+"\n\nИх можно включить в разделе «Настройки».","Дозор",MessageBoxButtons.OK,MessageBoxIcon.Information);
    })); }catch{}
   });
  }

  // ===== таймер ==========================================================
  void OnClockTick(object s,EventArgs e){ OnClock(); }

  static readonly string[] AvKeys=new string[]{"journal","quarantine","vt","excl","startup","update"};
  /// <summary>
  /// Seven phrases indexed from Monday at 0.
  /// </summary>
  static readonly string[] DayNames=new string[]{"по понедельникам","по вторникам","по средам","по четвергам","по пятницам","по субботам","по воскресеньям"};

  // ===== drag & drop =================================================
  static void OnFilesDragEnter(object s,DragEventArgs e){ if(e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect=DragDropEffects.Copy; }
  /// <summary>
  /// Drops are routed by page. On the vt page only the first file is hashed. On the sbx page, with
  /// the sandbox installed, each existing file runs in the sandbox. Anywhere else, each file starts
  /// its own scan of kind 3.
  /// </summary>
  void OnFilesDragDrop(object s,DragEventArgs e){
   string[] files=e.Data.GetData(DataFormats.FileDrop) as string[];
   if(files==null || files.Length==0) return;
   if(current=="vt"){ HashFile(files[0]); return; }
   if(current=="sbx" && Sandbox.Installed){
    foreach(string f in files) if(File.Exists(f)) SbxRun(f,null);
    return;
   }
   ShowPage("scan");
   foreach(string f in files) StartScan(3,f);
  }
  /// <summary>
  /// Carries everything one scan needs onto a worker thread and back to its form.
  /// </summary>
  sealed class ScanWork {
   public string args; public MpJob job; public DateTime since; public MainForm form;
   public void Run(){
    StringBuilder sb=new StringBuilder(); int code=-1; string err=null;
    // If job.Run throws, code stays -1 and err holds the message.
    try{ code=job.Run(args,sb); }catch(Exception ex){ err=ex.Message; }
    List<Detection> found=new List<Detection>();
    try{
     // Waits 1.5 s, then keeps only detections whose Time or Changed is at or after since.
     Thread.Sleep(1500);
     foreach(Detection d in Defender.GetDetections()) if(d.Time>=since || d.Changed>=since) found.Add(d);
    }catch{}
    try{ form.BeginInvoke(new Action(delegate{ form.FinishScan(job,sb.ToString(),code,err,found); })); }catch{}
   }
  }
 }
}
