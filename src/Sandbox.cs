using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Vallalin
{
 public static class Sandbox
 {
  public const string Box="DefaultBox";
  // The address can be pointed elsewhere (a local stand-in) through VALLALIN_GITHUB_API.
  static readonly string Repo=(Environment.GetEnvironmentVariable("VALLALIN_GITHUB_API")??"https://api.github.com/")+"repos/sandboxie-plus/Sandboxie/releases/latest";
  public const string SourceUrl="https://github.com/sandboxie-plus/Sandboxie";
  public const string Publisher="NOVASYNC LABS PTE. LTD.";                 /* кто обязан подписать установщик; чужой подписью установщик не запускается */
  const string UninstallKey=@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Sandboxie-Plus_is1";
  static readonly Guid VerifyV2=new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
  static int apiState;                                                     /* 0 не пробовали, 1 SbieDll есть, -1 нет */
  /// <summary>
  /// Case-insensitive substring match on file names. Any name containing one of these fragments is
  /// treated as an uninstaller, updater, installer or other helper, not a program.
  /// </summary>
  static readonly Regex NotMainExe=new Regex("unins|uninst|update|elevate|crash|helper|setup|install|service|probe|report|squirrel|notif|torrent|vc_?redist|dxsetup|7z|regasm",RegexOptions.IgnoreCase);

  [DllImport("wintrust.dll",SetLastError=false,CharSet=CharSet.Unicode,ExactSpelling=true)]
  static extern uint WinVerifyTrust(IntPtr hwnd,[MarshalAs(UnmanagedType.LPStruct)] Guid action,WinTrustData data);

  /// <summary>
  /// Field order and sequential layout must match the native structure, because it is copied byte
  /// for byte into unmanaged memory.
  /// </summary>
  [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
  class WinTrustFileInfo
  {
   public uint cbStruct=(uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
   public IntPtr pszFilePath;
   public IntPtr hFile=IntPtr.Zero;
   public IntPtr pgKnownSubject=IntPtr.Zero;
  }
  [StructLayout(LayoutKind.Sequential)]
  class WinTrustData
  {
   public uint cbStruct=(uint)Marshal.SizeOf(typeof(WinTrustData));
   public IntPtr pPolicyCallbackData=IntPtr.Zero;
   public IntPtr pSIPClientData=IntPtr.Zero;
   /// <summary>
   /// 2 asks for no UI, and 1 marks the union pointer as a file info block.
   /// </summary>
   public uint dwUIChoice=2;
   public uint fdwRevocationChecks=0;
   public uint dwUnionChoice=1;
   public IntPtr pFile;
   public uint dwStateAction=0;
   public IntPtr hWVTStateData=IntPtr.Zero;
   public IntPtr pwszURLReference=IntPtr.Zero;
   public uint dwProvFlags=0x80;
   public uint dwUIContext=0;
  }

  static Sandbox()
  {
   // TLS 1.2 is OR-ed in so that protocols already enabled stay on. GitHub refuses older
   // protocols, and the catch covers runtimes where setting it fails.
   try{ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;}catch{}
  }

  public static string InstallDir
  {get{return Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Sandboxie-Plus"));}}   /* полный путь: программы в песочнице запускаются из своей папки */
  public static string StartExe {get{return Path.Combine(InstallDir,"Start.exe");}}
  public static string ManagerExe {get{return Path.Combine(InstallDir,"SandMan.exe");}}
  /// <summary>
  /// The presence of Start.exe alone decides whether the sandbox counts as installed.
  /// </summary>
  public static bool Installed {get{return File.Exists(StartExe);}}

  /* версия менеджера берётся из его файла */
  public static string InstalledVersion
  {
   get
   {
    try
    {
     if(!File.Exists(ManagerExe)) return "";
     FileVersionInfo fv=FileVersionInfo.GetVersionInfo(ManagerExe);
     Match m=Regex.Match((fv.ProductVersion??"")+" "+(fv.FileVersion??""),@"\d+\.\d+(\.\d+)?");
     return m.Success?m.Value:"";
    }
    catch{return "";}
   }
  }

  static string Arch
  {
   get
   {
    // In a 32-bit process on 64-bit Windows the real architecture is in PROCESSOR_ARCHITEW6432.
    // Anything not containing ARM maps to x64.
    string a=(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")??Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")??"").ToUpperInvariant();
    return a.Contains("ARM")?"ARM64":"x64";
   }
  }

  /// <summary>
  /// On a network error this returns the exception message instead of a body. It sets http to the
  /// status, or to 0 when no response came, so callers must check http before using the text.
  /// </summary>
  static string Get(string url,out int http)
  {
   HttpWebRequest req=(HttpWebRequest)WebRequest.Create(url);
   req.UserAgent="Vallalin/"+MainForm.Version;req.Timeout=20000;req.Accept="application/vnd.github+json";
   try{using(HttpWebResponse r=(HttpWebResponse)req.GetResponse()) using(StreamReader sr=new StreamReader(r.GetResponseStream(),Encoding.UTF8)){http=(int)r.StatusCode;return sr.ReadToEnd();}}
   catch(WebException e){HttpWebResponse r=e.Response as HttpWebResponse;http=r!=null?(int)r.StatusCode:0;return e.Message;}
  }

  /* последний официальный выпуск песочницы; для установки нужны две вещи:
     сам установщик и его отпечаток, а доверять можно только отпечатку с сайта автора */
  public static SbieRelease Latest(out string error)
  {
   error=null;
   int http;
   string body=Get(Repo,out http);
   // GitHub answers 403 when the request limit is used up, so that case gets its own message.
   if(http!=200){error=http==403?"GitHub временно ограничил запросы — попробуйте позже":"Нет связи с GitHub";return null;}
   try
   {
    Dictionary<string,object> root=new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string,object>;
    if(root==null){error="GitHub ответил непонятно";return null;}
    // A prerelease stops the update rather than falling back to an older release.
    object pre;if(root.TryGetValue("prerelease",out pre)&&pre is bool&&(bool)pre){error="Последний релиз — тестовый";return null;}
    SbieRelease r=new SbieRelease();
    r.Version=Convert.ToString(root["tag_name"]).TrimStart('v','V');
    string shaUrl=null;
    foreach(object o in (object[])root["assets"])
    {
     Dictionary<string,object> a=o as Dictionary<string,object>;if(a==null)continue;
     string name=Convert.ToString(a["name"]);string url=Convert.ToString(a["browser_download_url"]);
     // Matches names like "Sandboxie-Plus-x64-v1.2.3.exe" for this machine's architecture. If
     // several match, the last one wins.
     if(name.StartsWith("Sandboxie-Plus-"+Arch+"-v",StringComparison.OrdinalIgnoreCase)&&name.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))
     {r.FileName=name;r.Url=url;r.Size=Convert.ToInt64(a["size"]);}
     else if(name.Equals("sha256-checksums.txt",StringComparison.OrdinalIgnoreCase))shaUrl=url;
    }
    if(r.Url=="")
    {error="В релизе нет установщика для этого компьютера";return null;}
    if(shaUrl==null){error="В релизе нет файла с отпечатками";return null;}
    string sums=Get(shaUrl,out http);
    if(http!=200){error="Не удалось получить отпечатки файлов";return null;}
    // The line that names the installer supplies its first run of 64 hex digits, lowercased to
    // compare with Sha256(). A later matching line overrides an earlier one.
    foreach(string line in sums.Split('\n'))
    {
     if(line.IndexOf(r.FileName,StringComparison.OrdinalIgnoreCase)<0)continue;
     Match m=Regex.Match(line,@"[0-9a-fA-F]{64}");
     if(m.Success)r.Sha256=m.Value.ToLowerInvariant();
    }
    if(r.Sha256=="")
    {error="Отпечаток установщика не найден";return null;}
    return r;
   }
   catch(Exception ex){error="Не удалось разобрать ответ GitHub: "+ex.Message;return null;}
  }

  public static bool IsNewer(string remote,string local)
  {
   // With no local version, any remote version counts as newer.
   if(string.IsNullOrEmpty(local))return true;
   return Updater.IsNewer(remote,local);
  }

  public static string Download(SbieRelease r,Action<int> progress,out string error)
  {
   error=null;
   // The random 8-hex suffix gives each download its own folder, so Wipe can delete the whole
   // folder without touching other runs.
   string dir=Path.Combine(Path.GetTempPath(),"vallalin-update-sbie-"+Guid.NewGuid().ToString("N").Substring(0,8));
   string file=Path.Combine(dir,r.FileName);
   try
   {
    Directory.CreateDirectory(dir);
    HttpWebRequest req=(HttpWebRequest)WebRequest.Create(r.Url);
    req.UserAgent="Vallalin/"+MainForm.Version;req.Timeout=30000;req.ReadWriteTimeout=60000;
    using(HttpWebResponse resp=(HttpWebResponse)req.GetResponse())
    using(Stream s=resp.GetResponseStream())
    using(FileStream fs=File.Create(file))
    {
     // Falls back to the size reported by the API when the server sends no length. With neither,
     // progress stays at 0.
     long total=resp.ContentLength>0?resp.ContentLength:r.Size;
     long got=0;byte[] buf=new byte[81920];int n;int last=-1;
     while((n=s.Read(buf,0,buf.Length))>0)
     {
      fs.Write(buf,0,n);got+=n;
      int p=total>0?(int)(got*100/total):0;
      // Progress fires only when the whole percent changes.
      if(progress!=null&&p!=last){last=p;progress(p);}
     }
    }
    /* отпечаток сверен и подпись проверена — только после этого файл идёт в установку */
    if(Sha256(file)!=r.Sha256)
    {error="Скачанный файл не совпал с официальным отпечатком — не устанавливаю";Wipe(dir);return null;}
    // A matching checksum is not enough: the signature must also be valid and come from Publisher.
    // Any failure deletes the folder and returns null.
    if(!VerifyPublisher(file,out error)){Wipe(dir);return null;}
    return file;
   }
   catch(Exception ex){Wipe(dir);error="Не удалось скачать песочницу: "+ex.Message;return null;}
  }

  static void Wipe(string dir){try{Directory.Delete(dir,true);}catch{}}

  public static string Sha256(string file)
  {
   // The result is 64 lowercase hex digits without dashes, the same form Latest stores.
   using(FileStream fs=File.OpenRead(file))
   using(SHA256 sha=SHA256.Create())
    return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","").ToLowerInvariant();
  }

  public static string LocalInstaller(string dir)
  {
   try
   {
    // Only the signature is checked here, not a checksum. The first installer for this
    // architecture with a valid signature from Publisher is returned, and any error gives null.
    foreach(string f in Directory.GetFiles(dir,"Sandboxie-Plus-"+Arch+"-v*.exe"))
     {string err;if(VerifyPublisher(f,out err))return f;}
   }
   catch{}
   return null;
  }

  /* подпись должна быть действительной и сверяется с тем, кого ждём, а не с тем, кем файл себя назвал */
  public static bool VerifyPublisher(string file,out string error)
  {
   string who;
   if(!VerifySignature(file,out who))
   {error="У файла нет действительной цифровой подписи — не устанавливаю";return false;}
   // The signer name is trimmed and compared ignoring case. A valid signature from anyone else is
   // refused.
   if(!string.Equals(who.Trim(),Publisher,StringComparison.OrdinalIgnoreCase))
   {
    error="Установщик подписан не тем, кем обычно ("+who+"). На всякий случай не устанавливаю — проверьте на https://github.com/sandboxie-plus/Sandboxie";
    return false;
   }
   error=null;return true;
  }

  /* возвращается ещё и имя подписавшего; действительность подписи считает Windows, имя — читаем из файла */
  public static bool VerifySignature(string file,out string signer)
  {
   signer="";
   IntPtr fileNamePtr=Marshal.StringToHGlobalUni(file);
   IntPtr dataPtr=IntPtr.Zero;
   try
   {
    // The file info is copied into unmanaged memory because WinTrustData only holds a pointer to
    // it. Both buffers are freed in finally.
    WinTrustFileInfo fi=new WinTrustFileInfo();fi.pszFilePath=fileNamePtr;
    dataPtr=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
    Marshal.StructureToPtr(fi,dataPtr,false);
    WinTrustData wtd=new WinTrustData();wtd.pFile=dataPtr;
    // WinVerifyTrust returns 0 only when the signature checks out.
    bool ok=WinVerifyTrust(IntPtr.Zero,VerifyV2,wtd)==0;
    // The signer name is read even when the check failed, and stays empty when the file carries no
    // certificate. VerifyPublisher needs both results.
    try{signer=new X509Certificate2(X509Certificate.CreateFromSignedFile(file)).GetNameInfo(X509NameType.SimpleName,false);}catch{}
    return ok;
   }
   catch{return false;}
   finally
   {
    Marshal.FreeHGlobal(fileNamePtr);
    if(dataPtr!=IntPtr.Zero)Marshal.FreeHGlobal(dataPtr);
   }
  }

  /* тихая установка проверенного установщика с правами администратора */
  public static void AdminInstall(string installer)
  {
   string sigErr;
   // Checked again right before starting, since the path may come from LocalInstaller or from an
   // earlier download.
   if(!VerifyPublisher(installer,out sigErr))throw new Exception(sigErr);
   ProcessStartInfo psi=new ProcessStartInfo(installer,"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-");
   psi.UseShellExecute=false;psi.CreateNoWindow=true;
   Process p=Process.Start(psi);
   // 900000 ms is 15 minutes.
   if(!p.WaitForExit(900000))throw new Exception("Установка песочницы идёт слишком долго");
   if(p.ExitCode!=0)throw new Exception("Установщик песочницы завершился с кодом "+p.ExitCode);
   // Exit code 0 alone is not trusted: Start.exe must also exist now.
   if(!Installed)throw new Exception("Песочница не установилась");
   AdminHide();
  }

  /* папки песочницы в меню «Пуск» — общая и пользователя */
  static string[] StartMenuDirs
  {get{
   // Where the system names no Start menu folder (Mono), there is none: "" would make the
   // sandbox's own install folder look like one.
   List<string> dirs=new List<string>();
   foreach(Environment.SpecialFolder f in new Environment.SpecialFolder[]{Environment.SpecialFolder.CommonPrograms,Environment.SpecialFolder.Programs})
   {string b=Environment.GetFolderPath(f);if(b!="")dirs.Add(Path.Combine(b,"Sandboxie-Plus"));}
   return dirs.ToArray();
  }}

  /* ярлыки песочницы на общем и личном рабочем столе */
  static IEnumerable<string> DesktopLinks()
  {
   string[] dirs=new string[]{Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)};
   foreach(string dir in dirs)
   {
    string[] files=new string[0];
    try{files=Directory.GetFiles(dir,"Sandboxie*.lnk");}catch{}
    foreach(string f in files)yield return f;
   }
  }

  static string IniPath {get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"Sandboxie.ini");}}

  /* значения ключа из Sandboxie.ini во всех разделах, чьё имя начинается с префикса */
  static List<KeyValuePair<string,string>> IniValues(string sectionPrefix,string key)
  {
   List<KeyValuePair<string,string>> result=new List<KeyValuePair<string,string>>();
   try
   {
    string section=null;
    // The file is read as UTF-16. A missing or unreadable file yields an empty list.
    foreach(string raw in File.ReadAllLines(IniPath,Encoding.Unicode))
    {
     string line=raw.Trim();
     // Section headers switch the current section, and lines before the first header are ignored.
     if(line.StartsWith("[")&&line.EndsWith("]")){section=line.Substring(1,line.Length-2);continue;}
     // This is a prefix match, so "UserSettings_" covers the section of every user.
     if(section==null||!section.StartsWith(sectionPrefix,StringComparison.OrdinalIgnoreCase))continue;
     int eq=line.IndexOf('=');
     // Lines without '=', or with '=' as the first character, are skipped.
     if(eq<=0)continue;
     if(line.Substring(0,eq).Trim().Equals(key,StringComparison.OrdinalIgnoreCase))
      result.Add(new KeyValuePair<string,string>(section,line.Substring(eq+1).Trim()));
    }
   }
   catch{}
   return result;
  }

  static bool ManagerAutoStarts()
  {
   // True if any user has the value set to something starting with "y".
   foreach(KeyValuePair<string,string> kv in IniValues("UserSettings_","SbieCtrl_EnableAutoStart"))
    if(kv.Value.StartsWith("y",StringComparison.OrdinalIgnoreCase))return true;
   return false;
  }

  public static bool AutoSandboxDownloads
  {get{foreach(KeyValuePair<string,string> kv in IniValues("GlobalSettings","MarkOfTheWebBox"))if(kv.Value!="")return true;return false;}}

  public static void AdminSetDownloadsBox(bool on)
  {
   if(on)Run(SbieIni,"set GlobalSettings MarkOfTheWebBox "+Box,30000);
   else
   {
    // Each stored value is deleted by its exact text, quoted as one argument.
    foreach(KeyValuePair<string,string> kv in IniValues("GlobalSettings","MarkOfTheWebBox"))
     Run(SbieIni,"delete GlobalSettings MarkOfTheWebBox "+Defender.QuoteArg(kv.Value),30000);
    if(AutoSandboxDownloads)Run(SbieIni,"set GlobalSettings MarkOfTheWebBox \"\"",30000); /* если запись осталась — затираем её пустым значением */
   }
   /* песочница не перечитывает файл сама: без этого запись остаётся до перезапуска,
      а человек уже видит переключатель в другом положении */
   Run(StartExe,"/reload",30000);
   // The file is read again after the reload, and a mismatch with the requested state is reported
   // as an error.
   if(AutoSandboxDownloads!=on)throw new Exception("Sandboxie не приняла изменение");
  }

  public static bool HasVisibleTraces()
  {
   if(!Installed)return false;
   if(ManagerAutoStarts())return true;            /* менеджер запускается вместе с Windows */
   foreach(string d in StartMenuDirs)if(Directory.Exists(d))return true;
   // A single desktop shortcut is enough to count.
   foreach(string f in DesktopLinks())return true;
   try
   {
    using(RegistryKey k=Registry.LocalMachine.OpenSubKey(UninstallKey))
     if(k!=null){object s=k.GetValue("SystemComponent");if(!(s is int)||(int)s!=1)return true;}
   }
   catch{}
   return false;
  }

  /* убирает видимые следы песочницы: папки меню «Пуск», ярлыки на рабочем столе, запись в списке программ,
     автозапуск и запущенный менеджер; сами файлы остаются */
  public static void AdminHide()
  {
   // Each step has its own try, so one failure does not stop the rest.
   foreach(string d in StartMenuDirs){try{if(Directory.Exists(d))Directory.Delete(d,true);}catch{}}
   // The shortcut list is collected in full before anything is deleted.
   foreach(string f in new List<string>(DesktopLinks())){try{File.Delete(f);}catch{}}

   try
   {
    using(RegistryKey k=Registry.LocalMachine.OpenSubKey(UninstallKey,true))
     if(k!=null)k.SetValue("SystemComponent",1,RegistryValueKind.DWord);
   }catch{}

   /* автозапуск из ключей Run пользователя и машины */
   foreach(RegistryKey hive in new RegistryKey[]{Registry.CurrentUser,Registry.LocalMachine})
   try
   {
    using(RegistryKey run=hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true))
     if(run!=null)
     {
      // Any value whose name contains "Sandboxie" is removed, in both hives.
      foreach(string name in run.GetValueNames())
       if(name.IndexOf("Sandboxie",StringComparison.OrdinalIgnoreCase)>=0)run.DeleteValue(name,false);
     }
   }catch{}

   /* автозапуск менеджера хранится в настройках пользователей в Sandboxie.ini */
   foreach(KeyValuePair<string,string> kv in IniValues("UserSettings_","SbieCtrl_EnableAutoStart"))
   {
    // Writes "n" into every user section that has the key, whatever its previous value was.
    try{Run(SbieIni,"set "+Defender.QuoteArg(kv.Key)+" SbieCtrl_EnableAutoStart n",30000);}catch{}
   }
   /* уже запущенный менеджер закрываем */
   try{Run(StartExe,"/reload",30000);}catch{}
   foreach(Process p in Process.GetProcessesByName("SandMan"))
   {
    try{p.Kill();}catch{}
   }
  }

  /* возвращает песочницу в список установленных программ */
  public static void AdminUnhide()
  {
   try
   {
    using(RegistryKey k=Registry.LocalMachine.OpenSubKey(UninstallKey,true))
     if(k!=null)k.DeleteValue("SystemComponent",false);
   }catch{}
  }

  static string SbieIni {get{return Path.Combine(InstallDir,"SbieIni.exe");}}

  /* рамка вокруг окон программ в песочнице: выключена, если в цвете задано «off» */
  public static bool BorderOn
  {
   get
   {
    // The prefix match also returns sections such as "DefaultBox2", so only the exact box name is
    // accepted.
    foreach(KeyValuePair<string,string> kv in IniValues(Box,"BorderColor"))
     if(kv.Key.Equals(Box,StringComparison.OrdinalIgnoreCase))
      return kv.Value.IndexOf(",off",StringComparison.OrdinalIgnoreCase)<0;
    return true; /* записи нет — рамка по умолчанию включена */
   }
  }

  public static void AdminSetBorder(bool on)
  {
   // Only the part after the comma changes; the colour stays the same.
   Run(SbieIni,"set "+Box+" BorderColor \"#00FFFF,"+(on?"ttl":"off")+"\"",30000);
   /* Sandboxie.ini прочитан один раз при старте — без перезагрузки песочница рамку не подхватывает */
   Run(StartExe,"/reload",30000);
  }

  /* удаление песочницы её же деинсталлятором, по желанию — вместе с содержимым */
  public static void AdminUninstall(bool wipeBox)
  {
   if(!Installed)return;
   if(wipeBox)
   {
    // A failure to wipe the box does not stop the uninstall.
    try{Run(StartExe,"/box:"+Box+" delete_sandbox_silent",120000);}catch{}
   }
   string uninstaller=null;
   try
   {
    // The first unins*.exe found is used.
    foreach(string f in Directory.GetFiles(InstallDir,"unins*.exe")){uninstaller=f;break;}
   }
   catch{}
   if(uninstaller==null)throw new Exception("Не найден деинсталлятор песочницы");
   // 600000 ms is 10 minutes.
   Run(uninstaller,"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",600000);
  }

  /* запуск без окна с ожиданием завершения */
  static void Run(string exe,string args,int timeout)
  {
   // Runs hidden and waits up to timeout ms, then returns even if the process is still running.
   // The exit code is never read, so callers that care check the result themselves.
   ProcessStartInfo psi=new ProcessStartInfo(exe,args);psi.UseShellExecute=false;psi.CreateNoWindow=true;
   using(Process p=Process.Start(psi))p.WaitForExit(timeout);
  }

  /* предупреждение перед запуском программы в песочнице.
     Обычная причина, по которой программа открывается не там: она уже запущена без песочницы.
     Такие приложения не запускают вторую копию — они передают ей команду уже запущенной и закрываются,
     а новое окно остаётся вне песочницы. Песочница сообщает об этом до запуска,
     когда ещё можно закрыть и запустить заново. */
  public static string CheckBeforeRun(string path)
  {
   // Returns the warning text, or null when there is nothing to warn about.
   string realPath=path;
   if(path.EndsWith(".lnk",StringComparison.OrdinalIgnoreCase))
   {
    try
    {
     // The shortcut target is read through the WScript.Shell COM object. If that fails, the .lnk
     // path itself is checked.
     dynamic sh=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
     string t=sh.CreateShortcut(path).TargetPath;
     if(string.IsNullOrEmpty(t))return StoreText(Path.GetFileNameWithoutExtension(path)); /* у ярлыка из Microsoft Store цели нет вовсе */
     realPath=t;
    }
    catch{}
   }
   string lower=realPath.ToLowerInvariant();
   string root=Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLowerInvariant();
   /* маленькие приложения из Microsoft Store лежат прямо в Windows, а не в WindowsApps */
   if(lower.Contains(@"\windowsapps\")||(lower.StartsWith(root)&&Array.IndexOf(new string[]{"notepad","mspaint","calc","snippingtool","wt"},
     Path.GetFileNameWithoutExtension(realPath).ToLowerInvariant())>=0))
    return StoreText(Path.GetFileNameWithoutExtension(realPath));
   string name=Path.GetFileNameWithoutExtension(realPath);
   // Only processes with the same file name are checked.
   foreach(Process p in Process.GetProcessesByName(name))
   {
    bool inBox=false;
    // SbieDll.dll among a process's modules marks it as running inside the sandbox.
    try{foreach(ProcessModule m in p.Modules)if(m.ModuleName.Equals("SbieDll.dll",StringComparison.OrdinalIgnoreCase)){inBox=true;break;}}
    catch{continue;}
    if(!inBox)
     return "«"+name+"» уже открыта обычным способом. Многие программы в этом случае просто передают команду уже открытому окну, и новое окно окажется вне песочницы.\n\n"+
            "Закройте программу и запустите её снова через песочницу.";
   }
   return null;
  }

  static string StoreText(string name)
  {
   return "«"+name+"» — приложение из Microsoft Store. Такие приложения песочница изолировать не умеет: оно откроется как обычно, вне песочницы.";
  }

  /* программа в песочнице; .msi — через msiexec */
  public static void RunSandboxed(string path)
  {
   // An .msi is started in the box through msiexec, with the path quoted as one argument.
   string args=path.EndsWith(".msi",StringComparison.OrdinalIgnoreCase)?"msiexec.exe /i "+Defender.QuoteArg(path):Defender.QuoteArg(path);
   string dir="";
   try{dir=Path.GetDirectoryName(path)??"";}catch{}
   ProcessStartInfo psi=new ProcessStartInfo(StartExe,"/box:"+Box+" "+args);
   // An empty working directory means the current directory of this process.
   psi.UseShellExecute=false;psi.WorkingDirectory=Directory.Exists(dir)?dir:"";
   Process.Start(psi);
  }

  /* стирание песочницы: останавливает программы внутри и удаляет всё,
     то же действие, что «Очистить песочницу» в меню менеджера */
  public static void Clear()
  {
   Terminate();
   // Makes up to three rounds, 1.5 s apart. Each round terminates again in case something
   // restarted inside and holds files.
   for(int i=0;i<3;i++)
   {
    Run(StartExe,"/box:"+Box+" delete_sandbox_silent",120000);
    if(!HasContent)return;
    Thread.Sleep(1500);
    Terminate();
   }
   if(HasContent)
   {
    // Remaining user programs are named. With none left, the leftover contents are put down to
    // locked files.
    List<string> left=SandboxedProcesses(true);
    throw new Exception(left.Count>0?"внутри всё ещё работает: "+string.Join(", ",left.ToArray())+". Закройте эти программы и попробуйте снова"
                                    :"часть файлов занята. Перезагрузите компьютер и очистите песочницу снова");
   }
  }

  /* процесс в песочнице: спрашиваем саму Sandboxie через SbieDll, а если не вышло —
     ищем SbieDll.dll среди модулей процесса */
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode)]static extern IntPtr LoadLibrary(string path);
  [DllImport("SbieDll.dll",CharSet=CharSet.Unicode)]static extern int SbieApi_QueryProcess(IntPtr pid,StringBuilder box,StringBuilder image,StringBuilder sid,out uint session);
  public static bool IsSandboxedPid(int pid)
  {
   // Loading SbieDll.dll by full path means the DllImport below, which names only the file, binds
   // to this already loaded module. apiState is set to -1 first, so a failed load is never
   // retried.
   if(apiState==0){apiState=-1;try{if(Installed&&LoadLibrary(Path.Combine(InstallDir,"SbieDll.dll"))!=IntPtr.Zero)apiState=1;}catch{}}
   if(apiState==1)
   {
    try
    {
     StringBuilder box=new StringBuilder(64);
     StringBuilder image=new StringBuilder(128);
     StringBuilder sid=new StringBuilder(128);
     uint session;
     // Success with a non-empty box name means the process is in a box.
     return SbieApi_QueryProcess(new IntPtr(pid),box,image,sid,out session)==0&&box.Length>0;
    }
    catch{apiState=-1;}
   }
   // In the module scan, a process that cannot be opened counts as not sandboxed.
   try
   {
    using(Process p=Process.GetProcessById(pid))
     foreach(ProcessModule m in p.Modules)
      if(m.ModuleName.Equals("SbieDll.dll",StringComparison.OrdinalIgnoreCase))return true;
   }
   catch{}
   return false;
  }
  public static void Terminate()
  {
   Run(StartExe,"/box:"+Box+" /terminate",30000);
   // Waits up to 20 × 300 ms = 6 s for every sandboxed process to end, then returns regardless.
   for(int i=0;i<20 && SandboxedProcesses(false).Count>0;i++)Thread.Sleep(300);
  }

  static bool IsSbieService(string name)
  {
   string n=name.ToLowerInvariant();
   return n.StartsWith("sandboxie")||n=="sbiesvc"||n=="sbiectrl"||n=="sandman";
  }

  /* процессы, чья защита подтверждена настоящей библиотекой SbieDll */
  public static List<string> SandboxedProcesses(bool userOnly)
  {
   List<string> names=new List<string>();
   foreach(int pid in SandboxedIds(userOnly))
   {try{using(Process p=Process.GetProcessById(pid)){if(!names.Contains(p.ProcessName))names.Add(p.ProcessName);}}catch{}}
   return names;
  }

  public static List<int> SandboxedIds(bool userOnly)
  {
   List<int> ids=new List<int>();
   foreach(Process p in Process.GetProcesses())
   using(p)
   {
    try
    {
     // Ids 0 and 4 are the idle and system processes. SbieSvc is always skipped, and with userOnly
     // the other sandbox processes are skipped too.
     if(p.Id<=4||p.ProcessName=="SbieSvc")continue;
     if(userOnly&&IsSbieService(p.ProcessName))continue;
     if(IsSandboxedPid(p.Id))ids.Add(p.Id);
    }
    catch{}
   }
   return ids;
  }

  public static void OpenManager()
  {
   if(!File.Exists(ManagerExe))return;
   ProcessStartInfo psi=new ProcessStartInfo(ManagerExe);psi.UseShellExecute=true;
   Process.Start(psi);
  }

  /* C:\Sandbox\Имя_пользователя\DefaultBox */
  public static string BoxRoot
  {
   get
   {
    /* путь задан в Sandboxie.ini в виде \??\C:\Sandbox\%USER%\%SANDBOX% */
    string root=@"\??\%SystemDrive%\Sandbox\%USER%\%SANDBOX%";
    try
    {
     if(File.Exists(IniPath))
      foreach(string line in File.ReadAllLines(IniPath,Encoding.Unicode))
       {
        string t=line.Trim();
        // The first FileRootPath line in any section wins. Without one, the default pattern above
        // is used.
        if(t.StartsWith("FileRootPath=",StringComparison.OrdinalIgnoreCase)){root=t.Substring(13);break;}
       }
    }
    catch{}
    // "\??\%SystemDrive%\Sandbox\%USER%\%SANDBOX%" becomes "C:\Sandbox\<user>\DefaultBox". %USER%
    // and %SANDBOX% are not environment variables, so they are replaced before the rest is
    // expanded.
    string r=root.Replace(@"\??\","");
    r=Regex.Replace(r,"%SANDBOX%",Box,RegexOptions.IgnoreCase);
    r=Regex.Replace(r,"%USER%",Environment.UserName,RegexOptions.IgnoreCase);
    r=Regex.Replace(r,"%SystemDrive%",Environment.GetEnvironmentVariable("SystemDrive")??"C:",RegexOptions.IgnoreCase);
    return Environment.ExpandEnvironmentVariables(r);
   }
  }

  public static bool HasContent
  {get{try{return Directory.Exists(BoxRoot)&&Directory.GetFileSystemEntries(BoxRoot).Length>0;}catch{return false;}}}

  static string ToVirtual(string root,string boxPath)
  {
   // boxPath must start with root. "drive\C\Program Files\App" becomes "C:\Program Files\App", and
   // "drive\C" alone becomes "C:\". 12 and 8 are the lengths of "user\current" and "user\all".
   // The box path may use either separator; the drive path is given with Windows' own.
   string rel=boxPath.Substring(root.Length).TrimStart('\\','/'),key=rel.Replace('/','\\');
   if(key.StartsWith("drive\\",StringComparison.OrdinalIgnoreCase)&&rel.Length>=7)
     return rel.Substring(6,1)+":"+(rel.Length>7?key.Substring(7):@"\");
   if(key.StartsWith(@"user\current",StringComparison.OrdinalIgnoreCase))
     return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)+rel.Substring(12);
   if(key.StartsWith(@"user\all",StringComparison.OrdinalIgnoreCase))
     return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)+rel.Substring(8);
   return boxPath;
  }

  static bool IsJunkLink(string name)
  {
   string n=name.ToLowerInvariant();
   // Substring checks in English and Russian for uninstall, readme, license, manual, website and
   // folder shortcuts.
   return n.Contains("uninstall")||n.Contains("удал")||n.Contains("деинстал")||n.Contains("unins")
       ||n.Contains("readme")||n.Contains("лиценз")||n.Contains("license")||n.Contains("руководство")
       ||n.Contains("manual")||n.Contains("сайт")||n.Contains("website")||n.Contains("каталог");
  }

  /* установленные внутри песочницы программы: ярлыки из меню «Пуск» и с рабочего стола,
     цель каждого читается оболочкой; то, что лежит в Program Files, но без ярлыка, тоже показываем */
  public static List<SbieItem> InstalledInBox()
  {
   List<SbieItem> items=new List<SbieItem>();
   string root=BoxRoot;
   if(!Directory.Exists(root))return items;
   string drive=(Environment.GetEnvironmentVariable("SystemDrive")??"C:").Substring(0,1).ToUpperInvariant();
   // The all-users and current-user Start menu and desktop, as seen inside the box.
   // Built part by part, so the paths hold on any system's separator.
   string[] bases=new string[]{
    Path.Combine(root,"drive",drive,"ProgramData","Microsoft","Windows","Start Menu","Programs"),
    Path.Combine(root,"user","current","AppData","Roaming","Microsoft","Windows","Start Menu","Programs"),
    Path.Combine(root,"user","current","Desktop"),
    Path.Combine(root,"drive",drive,"Users","Public","Desktop")};
   // Names are unique across all sources, so the first source in bases wins. The folder scan below
   // also skips a program already listed under the same name.
   HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   List<string> usedDirs=new List<string>();
   dynamic sh=null;
   try{sh=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));}catch{}
   foreach(string b in bases)
   {
    try
    {
     if(!Directory.Exists(b))continue;
     foreach(string lnk in Directory.GetFiles(b,"*.lnk",SearchOption.AllDirectories))
     {
      string nm=Path.GetFileNameWithoutExtension(lnk);
      if(IsJunkLink(nm))continue;
      string target="";
      try
      {
       if(sh!=null)
        target=sh.CreateShortcut(lnk).TargetPath;
      }
      catch{}
      // A shortcut with no readable target is kept; one pointing to anything other than an .exe is
      // dropped.
      if(target!="" && !target.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))continue;
      if(target!="" && NotMainExe.IsMatch(Path.GetFileName(target)))continue;  /* обновлялки, страницы справки и сайты — не программы */
      if(!seen.Add(nm))continue;
      // Target folders let the folder scan skip programs that already have a shortcut.
      if(target!="")usedDirs.Add(Path.GetDirectoryName(target));
      items.Add(new SbieItem{Name=nm,LinkInBox=lnk,VirtualPath=ToVirtual(root,lnk),Target=target});
     }
    }
    catch{}
   }

   /* то, что установлено в папку без ярлыка */
   string[] progs=new string[]{Path.Combine(root,"drive",drive,"Program Files"),
    Path.Combine(root,"drive",drive,"Program Files (x86)"),
    Path.Combine(root,"user","current","AppData","Local","Programs")};
   foreach(string p in progs)
   {
    try
    {
     if(!Directory.Exists(p))continue;
     foreach(string dir in Directory.GetDirectories(p))
     {
      string virt=ToVirtual(root,dir);
      string dirName=Path.GetFileName(dir);
      if(dirName.Equals("Common Files",StringComparison.OrdinalIgnoreCase)||dirName.Equals("WindowsApps",StringComparison.OrdinalIgnoreCase)
       ||dirName.StartsWith("Microsoft",StringComparison.OrdinalIgnoreCase)||dirName.StartsWith("Windows",StringComparison.OrdinalIgnoreCase))continue;
      bool inSystem=Directory.Exists(virt);                 /* есть и вне коробки — это не «установленная в песочнице» программа */
      bool covered=false; foreach(string ud in usedDirs){if((ud+"\\").StartsWith(virt+"\\",StringComparison.OrdinalIgnoreCase)){covered=true;break;}}
      if(covered)continue;                                  /* ярлыка нет, но программа уже попала в список по другому имени — второй не заводим */
      string main=MainExe(dir);
      if(main==null)continue;
      string nm=null;
      try{nm=FileVersionInfo.GetVersionInfo(main).ProductName;}catch{}
      // An empty product name, or one longer than 60 characters, falls back to the exe file name.
      if(string.IsNullOrEmpty(nm)||nm.Length>60)nm=Path.GetFileNameWithoutExtension(main);
      if(!seen.Add(nm))continue;
      if(inSystem)nm+=" (есть и в системе)";
      string virtMain=ToVirtual(root,main);
      items.Add(new SbieItem{Name=nm,LinkInBox=main,VirtualPath=virtMain,Target=virtMain}); /* ярлыка нет — открываем exe напрямую */
     }
    }
    catch{}
   }
   // Sorted by name, ignoring case, in the current culture.
   items.Sort(delegate(SbieItem a,SbieItem b){return string.Compare(a.Name,b.Name,StringComparison.CurrentCultureIgnoreCase);});
   return items;
  }

  /* основной exe программы в её папке, если ярлык не создан */
  static string MainExe(string dir)
  {
   // Only the folder itself and one level below are searched.
   List<string> cand=new List<string>();
   try
   {
    cand.AddRange(Directory.GetFiles(dir,"*.exe"));
    foreach(string d in Directory.GetDirectories(dir))cand.AddRange(Directory.GetFiles(d,"*.exe"));
   }
   catch{}
   cand.RemoveAll(delegate(string f){return NotMainExe.IsMatch(Path.GetFileName(f));});
   // Null when only helper executables are found.
   if(cand.Count==0)return null;
   // Names are reduced to lowercase Latin and Cyrillic letters and digits before comparing.
   string folder=Regex.Replace(Path.GetFileName(dir).ToLowerInvariant(),"[^a-zа-я0-9]","");
   string best=null;int bestScore=-1;long bestSize=-1;
   foreach(string f in cand)
   {
    string n=Regex.Replace(Path.GetFileNameWithoutExtension(f).ToLowerInvariant(),"[^a-zа-я0-9]","");
    // A name that contains the folder name, or is contained in it, gets 2 points, and sitting at
    // the top level gets 1; ties go to the larger file. For folder "Some App", "SomeApp.exe" at
    // the top scores 3 and "bin\SomeApp.exe" scores 2.
    int score=(folder.Contains(n)||n.Contains(folder)?2:0)+(Path.GetDirectoryName(f)==dir?1:0);
    long size=0; try{size=new FileInfo(f).Length;}catch{}
    if(score>bestScore || (score==bestScore && size>bestSize)){best=f;bestScore=score;bestSize=size;}
   }
   return best;
  }
 }
}
