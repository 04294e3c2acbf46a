/*
 * Runs several separate Chrome processes, one per saved profile, and embeds their top-level
 * windows into a single host panel. It also drives each browser's bundled extension through the
 * DevTools protocol to check readiness, stop running tasks and read collected records for export.
 * Every public operation that starts, stops or reads browsers takes the one-slot `operations`
 * semaphore, so these operations run one at a time. A UI timer polls for new or closed windows
 * between them. `SetHost` must be called before `InitializeAsync`, and `ShutdownAsync` sets
 * `stopping` so that waiting loops exit early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CollectorHub {
 /// <summary>
 /// Holds the saved configuration and the live browser state. Methods that touch `live` or `Config`
 /// are meant to run on the UI thread, because the watcher is a Windows Forms timer and window
 /// calls target the host panel.
 /// </summary>
 public sealed class HubController {
  readonly ConfigStore store;
  readonly string browserPath;
  readonly string extensionPath;
  readonly string extensionId;
  /// <summary>
  /// Live state keyed by profile id. An entry exists from the moment a start begins until the
  /// profile is removed, so a stopped or failed browser keeps its entry and status text.
  /// </summary>
  readonly Dictionary<string,LiveBrowser> live=new Dictionary<string,LiveBrowser>();
  /// <summary>
  /// One-slot gate held by every long async operation, so a start, restart, removal, export or
  /// shutdown never overlaps another.
  /// </summary>
  readonly SemaphoreSlim operations=new SemaphoreSlim(1,1);
  readonly System.Windows.Forms.Timer watcher=new System.Windows.Forms.Timer();
  /// <summary>
  /// Filled by `StopAsync` with profile names whose task stop could not be confirmed, and emptied
  /// by `ConsumeWarning`.
  /// </summary>
  readonly List<string> stopWarnings=new List<string>();
  Panel host; bool stopping;
  public HubConfig Config {get;private set;}
  public List<BrowserProfile> Profiles {get {return Config.Profiles;}}
  public string DataRoot {get {return store.Root;}}
  /// <summary>
  /// Returns an empty string when nothing is pending. Otherwise it joins each distinct name once
  /// and clears the list, so the same warning is reported only once.
  /// </summary>
  public string ConsumeWarning(){
   if(stopWarnings.Count==0)return "";
   var names=string.Join("、",stopWarnings.Distinct().ToArray());
   stopWarnings.Clear();
   return names+" 的停止状态未能确认。浏览器进程已清理，已有结果仍保留；下次打开可能恢复旧任务，请先检查采集状态。详情见数据目录 hub.log。";
  }
  public string StatusText {get;private set;}
  public event EventHandler Changed;
  internal bool IsStopping {get {return stopping;}}
  internal string CollectorUrl {get {return "chrome-extension://"+extensionId+"/popup/workbench.html";}}
  internal Dictionary<string,LiveBrowser> Live {get {return live;}}
  public HubController(string dataRoot,string browserPath,string extensionPath){
   store=new ConfigStore(dataRoot);
   this.browserPath=Path.GetFullPath(browserPath);this.extensionPath=Path.GetFullPath(extensionPath);
   if(!File.Exists(this.browserPath))throw new FileNotFoundException("未找到内置 Chrome。请完整解压软件目录或运行 scripts/prepare-runtime.ps1。",this.browserPath);
   var manifest=Json.Object(File.ReadAllText(Path.Combine(extensionPath,"manifest.json"),Encoding.UTF8));
   string key=Json.Str(manifest,"key");if(key.Length==0)throw new InvalidDataException("内置插件缺少稳定标识，请重新准备软件资源。");
   // Derives the extension id from the manifest's base64 key: SHA-256 of the decoded bytes, then
   // each of the first 16 bytes becomes two letters from 'a' to 'p', high nibble first. For
   // example, byte 0x3F gives "dp". The result is 32 characters long and is used in every
   // chrome-extension URL and in the readiness check.
   using(var sha=SHA256.Create()){byte[] hash=sha.ComputeHash(Convert.FromBase64String(key));var sb=new StringBuilder();for(int i=0;i<16;i++){sb.Append((char)('a'+(hash[i]>>4)));sb.Append((char)('a'+(hash[i]&15)));}extensionId=sb.ToString();}
   Config=store.Load();
   StatusText="正在准备独立浏览器…";
   // The timer ticks on the UI thread every 700 ms, but it only starts in `InitializeAsync`.
   watcher.Interval=700;watcher.Tick+=delegate{PollWindows();};
  }
  /// <summary>
  /// Both handlers re-layout the embedded windows, so resizing or hiding the panel keeps the active
  /// browser filling the client area.
  /// </summary>
  public void SetHost(Panel panel){host=panel;host.Resize+=delegate{ResizeVisible();};host.VisibleChanged+=delegate{ResizeVisible();};}
  void Notify(){if(Changed!=null)Changed(this,EventArgs.Empty);}
  void Save(){store.Save(Config);}
  internal void Log(string text){try{File.AppendAllText(Path.Combine(DataRoot,"hub.log"),DateTime.Now.ToString("s")+" "+text+Environment.NewLine,Encoding.UTF8);}catch{}}
  public string GetStatus(string id){LiveBrowser b;return live.TryGetValue(id,out b)?b.Status:"未启动";}
  public async Task InitializeAsync(){
   await operations.WaitAsync();
   try{
    if(host==null)throw new InvalidOperationException("浏览器承载面板未初始化。");
    // Reading `Handle` forces the panel's native window to be created before any browser window is
    // re-parented into it.
    var hostHandle=host.Handle;
    watcher.Start();
    // Starts profiles one after another over a copy of the list. A failure is absorbed by
    // `StartSafeAsync`, so one bad profile does not stop the rest.
    foreach(var profile in Config.Profiles.ToArray()){if(stopping)break;await StartSafeAsync(profile);}
    Activate(Config.ActiveId);UpdateStatus();
   }finally{operations.Release();}
  }
  void UpdateStatus(){
   // Counts a browser as running only if its process is alive and it has a current embedded
   // window.
   int running=live.Values.Count(b=>b.Process!=null && !HasExited(b) && b.Current!=IntPtr.Zero);
   StatusText=string.Format("{0} / {1} 个浏览器运行中 · 登录、插件任务与结果独立保存",running,Config.Profiles.Count);
   Notify();
  }
  /// <summary>
  /// Registers the entry before starting so the UI can show progress, and never throws. On failure
  /// it runs `StopAsync` to release the job handle and process, then marks the profile restartable.
  /// </summary>
  async Task StartSafeAsync(BrowserProfile profile){
   var b=new LiveBrowser{Profile=profile,Status="启动中…"};live[profile.Id]=b;Notify();
   Exception start=null;
   try{await StartAsync(b);}catch(Exception ex){start=ex;}
   if(start!=null){await StopAsync(b);b.Status="启动失败 · 可重启";Log("start "+profile.Id+" "+start.Message);StatusText=profile.Name+" 启动失败："+start.Message;Notify();}
  }
  void SeedPreferences(string root){
   string def=Path.Combine(root,"Default");Directory.CreateDirectory(def);string prefs=Path.Combine(def,"Preferences");
   if(File.Exists(prefs))return;
   // Written only when no Preferences file exists yet, so an existing profile's settings are never
   // overwritten. It is encoded as UTF-8 without a byte-order mark.
   File.WriteAllText(prefs,Json.Write(new Dictionary<string,object>{{"extensions",new{pinned_extensions=new string[]{extensionId}}},{"browser",new{check_default_browser=false}},{"session",new{restore_on_startup=1}},{"profile",new{exit_type="Normal",exited_cleanly=true}},{"credentials_enable_service",false}}),new UTF8Encoding(false));
  }
  /// <summary>
  /// Wraps the argument in double quotes and backslash-escapes inner quotes. For example, C:\a b
  /// becomes "C:\a b".
  /// </summary>
  internal static string Quote(string arg){return "\""+arg.Replace("\"","\\\"")+"\"";}
  async Task StartAsync(LiveBrowser b){
   string userData=store.ProfilePath(b.Profile.Id);Directory.CreateDirectory(userData);SeedPreferences(userData);
   // Removes the port file left by an earlier run, so any port read below comes from this launch.
   string active=Path.Combine(userData,"DevToolsActivePort");if(File.Exists(active))File.Delete(active);
   b.Job=Native.CreateLifetimeJob();
   // Port 0 lets Chrome choose a free debugging port and report it in DevToolsActivePort. The
   // window starts far off-screen until it is embedded and resized.
   string[] baseArgs=new string[]{"--user-data-dir="+Quote(userData),"--load-extension="+Quote(extensionPath),"--remote-debugging-port=0","--remote-debugging-address=127.0.0.1","--no-first-run","--no-default-browser-check","--disable-session-crashed-bubble","--disable-backgrounding-occluded-windows","--disable-renderer-backgrounding","--disable-background-timer-throttling","--disable-features=CalculateNativeWinOcclusion","--window-position=-28000,-28000","--window-size=1150,780",Quote(CollectorUrl)};
   b.Process=Native.StartOwned(browserPath,string.Join(" ",baseArgs),b.Job);if(b.Process==null)throw new IOException("无法启动 Chrome 进程。");
   Log("launch "+b.Profile.Id+" pid="+b.Process.Id);Stopwatch timer=Stopwatch.StartNew();
   // Polls every 200 ms for up to 35 s. The browser counts as ready only once a window is
   // embedded, the port is known, and the collector page reports the expected extension id and a
   // `#start-button` element.
   while(timer.Elapsed.TotalSeconds<35){
    // Returns quietly during shutdown, so `StartSafeAsync` does not record a failure.
    if(stopping)return;
    if(HasExited(b))throw new IOException("Chrome 进程提前退出。请确认软件目录可写且同一数据目录未被另一程序占用。");
    AdoptWindows(b);
    if(b.Tools==null&&File.Exists(active)){
     // Uses only the first line of the port file, and only if it is a valid port from 1 to 65535.
     // A partly written file is simply read again on the next pass.
     try{var lines=File.ReadAllLines(active);int port;if(lines.Length>0&&int.TryParse(lines[0],out port)&&port>0&&port<65536)b.Tools=new DevTools(port);}catch(IOException){}
    }
    if(b.Current!=IntPtr.Zero && b.Tools!=null){
     try{
      var targets=await b.Tools.TargetsAsync();var page=targets.FirstOrDefault(delegate(Dictionary<string,object> t){return Json.Str(t,"type")=="page"&&Json.Str(t,"url").StartsWith(CollectorUrl);});
      if(page!=null){
       var ready=await b.Tools.EvaluateAsync(page,"typeof chrome !== 'undefined' && !!chrome.runtime && chrome.runtime.id === '"+extensionId+"' && !!document.querySelector('#start-button')");
       if(object.Equals(ready,true)){
        b.Status="运行中 · 插件就绪";
        ResizeVisible();UpdateStatus();
        return;
       }
      }
     }catch(Exception ex){if(timer.Elapsed.TotalSeconds>30)Log("plugin-check "+ex.Message);}
    }
    await Task.Delay(200);
   }
   throw new TimeoutException("等待 Chrome 窗口或采集插件超过 35 秒。查看数据目录 hub.log 后重启此浏览器。");
  }
  /// <summary>
  /// A missing process, or one whose state cannot be queried, counts as exited.
  /// </summary>
  static bool HasExited(LiveBrowser b){try{return b.Process==null||b.Process.HasExited;}catch{return true;}}
  void AdoptWindows(LiveBrowser b){
   if(host==null||host.IsDisposed||HasExited(b))return;
   // Drops handles whose windows have been destroyed before looking for new ones.
   b.Handles.RemoveAll(delegate(IntPtr h){return !Native.IsWindow(h);});
   foreach(var h in Native.BrowserWindows(b.Process.Id)){
    // Each newly seen window of the process is re-parented into the host and becomes the shown
    // window.
    if(!b.Handles.Contains(h)){Native.Embed(h,host.Handle);b.Handles.Add(h);b.Current=h;Log("embedded "+b.Profile.Id+" hwnd="+h.ToInt64());}
   }
   // If the current window has gone, falls back to the most recently adopted one, or to zero when
   // none remain.
   if(!b.Handles.Contains(b.Current))b.Current=b.Handles.LastOrDefault();
   ResizeVisible();
  }
  void PollWindows(){
   if(stopping)return;
   bool changed=false;
   foreach(var b in live.Values.ToArray()){
    if(b.Process==null)continue;
    // Only a status that starts with the running prefix becomes closed, so starting, stopping and
    // failed statuses are left alone.
    if(HasExited(b)){if(b.Status.StartsWith("运行中")){b.Status="已关闭 · 可重启";b.Current=IntPtr.Zero;changed=true;}continue;}
    try{int before=b.Handles.Count;AdoptWindows(b);if(before!=b.Handles.Count)changed=true;}catch(Exception ex){Log("embed-check "+ex.Message);}
   }
   if(changed)UpdateStatus();
  }
  void ResizeVisible(){
   if(host==null||host.IsDisposed||host.ClientSize.Width<1||host.ClientSize.Height<1)return;
   foreach(var b in live.Values)foreach(var h in b.Handles){
    // Exactly one window is shown: the current window of the active profile, sized to the host's
    // client area. Every other adopted window is hidden.
    bool visible=b.Profile.Id==Config.ActiveId&&h==b.Current;
    if(visible){if(Native.IsIconic(h)||Native.IsZoomed(h))Native.ShowWindow(h,9);Native.SetWindowPos(h,IntPtr.Zero,0,0,host.ClientSize.Width,host.ClientSize.Height,0x0004u|0x0010u);if(!Native.IsWindowVisible(h))Native.ShowWindow(h,4);}
    else if(Native.IsWindowVisible(h))Native.ShowWindow(h,0);
   }
  }
  public void Activate(string id){
   // An unknown id is ignored, while null clears the selection.
   if(id!=null&&!Config.Profiles.Any(delegate(BrowserProfile p){return p.Id==id;}))return;
   Config.ActiveId=id;ResizeVisible();Save();Notify();
  }
  public void CycleSubwindow(){
   LiveBrowser b;if(Config.ActiveId==null||!live.TryGetValue(Config.ActiveId,out b)||b.Handles.Count<2)return;
   // Wraps around: with 3 handles and the current one at index 2, the next is index 0. A current
   // handle not in the list gives index -1, which becomes 0.
   int index=(b.Handles.IndexOf(b.Current)+1)%b.Handles.Count;
   b.Current=b.Handles[index];
   ResizeVisible();
  }
  public int SubwindowCount {get{LiveBrowser b;return Config.ActiveId!=null&&live.TryGetValue(Config.ActiveId,out b)?b.Handles.Count:0;}}
  public async Task AddAsync(string name){
   await operations.WaitAsync();
   try{
    if(stopping)return;
    // The profile is saved and made active before it starts, so it stays listed even if the start
    // fails.
    var profile=ConfigStore.NewProfile(name);Config.Profiles.Add(profile);Config.ActiveId=profile.Id;Save();Notify();
    await StartSafeAsync(profile);
    Activate(profile.Id);
   }finally{operations.Release();}
  }
  public void Rename(string id,string name){
   var p=Config.Profiles.FirstOrDefault(delegate(BrowserProfile x){return x.Id==id;});
   if(p==null)throw new ArgumentException("浏览器不存在。");
   p.Name=ConfigStore.CleanName(name);Save();Notify();
  }
  public async Task RestartAsync(string id){
   await operations.WaitAsync();
   try{
    if(stopping)return;
    var p=Config.Profiles.FirstOrDefault(delegate(BrowserProfile x){return x.Id==id;});
    if(p==null)return;
    LiveBrowser old;if(live.TryGetValue(id,out old))await StopAsync(old);
    await StartSafeAsync(p);
    Activate(id);
   }finally{operations.Release();}
  }
  public async Task RemoveAsync(string id){
   await operations.WaitAsync();
   try{
    var p=Config.Profiles.FirstOrDefault(delegate(BrowserProfile x){return x.Id==id;});
    if(p==null)return;
    LiveBrowser b;if(live.TryGetValue(id,out b))await StopAsync(b);
    // The profile moves to the archived list rather than being deleted, so `RestoreAsync` can
    // bring it back. Runs even while stopping.
    live.Remove(id);Config.Profiles.Remove(p);Config.ArchivedProfiles.Add(p);
    // If the active profile was removed, selection passes to the first remaining profile, or to
    // null when none are left.
    if(Config.ActiveId==id)Config.ActiveId=Config.Profiles.Count==0?null:Config.Profiles[0].Id;
    Save();ResizeVisible();UpdateStatus();
   }finally{operations.Release();}
  }
  public async Task RestoreAsync(string id){
   await operations.WaitAsync();
   try{
    if(stopping)return;
    var p=Config.ArchivedProfiles.FirstOrDefault(delegate(BrowserProfile x){return x.Id==id;});
    if(p==null)return;
    Config.ArchivedProfiles.Remove(p);Config.Profiles.Add(p);Config.ActiveId=id;Save();Notify();
    await StartSafeAsync(p);
    Activate(id);
   }finally{operations.Release();}
  }
  /// <summary>
  /// Throws unless the active profile has a live process and a DevTools connection.
  /// </summary>
  LiveBrowser Active(){LiveBrowser b;if(Config.ActiveId==null||!live.TryGetValue(Config.ActiveId,out b)||b.Tools==null||HasExited(b))throw new InvalidOperationException("请先选择一个已启动的浏览器。");return b;}
  public async Task OpenCollectorAsync(){await OpenTabAsync(Active(),CollectorUrl);}
  public async Task OpenSiteAsync(){await OpenTabAsync(Active(),"https://www.douyin.com/");}
  internal async Task OpenTabAsync(LiveBrowser b,string url){
   var targets=await b.Tools.TargetsAsync();
   var existing=targets.FirstOrDefault(delegate(Dictionary<string,object> t){return Json.Str(t,"type")=="page" && Json.Str(t,"url").StartsWith(url);});
   if(existing!=null){
    // Finds which native window shows the existing tab: the tab's title is set to a unique marker,
    // the tab is activated, and window titles are scanned for the marker up to 10 times, 40 ms
    // apart.
    string marker="Hub-"+Guid.NewGuid().ToString("N");
    Exception scanError=null;
    try{
     await b.Tools.EvaluateAsync(existing,"window.__hubPreviousTitle=document.title;document.title="+Json.Write(marker));
     await b.Tools.BrowserAsync("Target.activateTarget",new{targetId=Json.Str(existing,"id")});
     for(int attempt=0;attempt<10;attempt++){
      foreach(var h in b.Handles){StringBuilder t=new StringBuilder(1024);Native.GetWindowText(h,t,t.Capacity);if(t.ToString().Contains(marker)){b.Current=h;break;}}
      StringBuilder current=new StringBuilder(1024);Native.GetWindowText(b.Current,current,current.Capacity);
      if(current.ToString().Contains(marker))break;
      await Task.Delay(40);
     }
    }catch(Exception ex){scanError=ex;}finally{
     // Always tries to put the tab's old title back, even when the scan failed, and ignores errors
     // from doing so.
     try{await b.Tools.EvaluateAsync(existing,"if(window.__hubPreviousTitle!==undefined){document.title=window.__hubPreviousTitle;delete window.__hubPreviousTitle};true");}catch{}
    }
    if(scanError!=null)throw scanError;
   }else{await b.Tools.BrowserAsync("Target.createTarget",new{url=url,newWindow=false});}
   // Adopts any window that the new or activated tab produced.
   PollWindows();
  }
  /// <summary>
  /// Asks the extension to stop its task, then closes the browser gracefully, waits up to 8 s, and
  /// kills it if needed. The job handle and `Process` are always released, and the entry ends with
  /// no windows or connection.
  /// </summary>
  async Task StopAsync(LiveBrowser b){
   b.Status="正在关闭…";Notify();
   if(!HasExited(b)){
    if(b.Tools!=null){
     try{
      var targets=await b.Tools.TargetsAsync();
      var collector=targets.FirstOrDefault(delegate(Dictionary<string,object> t){return Json.Str(t,"type")=="page" && Json.Str(t,"url").StartsWith(CollectorUrl);});
      // The stop message resolves only when the extension replies with ok. Any runtime error or
      // negative reply rejects, which lands in the warning path below.
      if(collector!=null){await b.Tools.EvaluateAsync(collector,"new Promise((resolve,reject)=>chrome.runtime.sendMessage({type:'STOP_TASK'},r=>chrome.runtime.lastError?reject(new Error(chrome.runtime.lastError.message)):r&&r.ok?resolve(true):reject(new Error(r&&r.error||'停止任务失败'))))");}
      else
      {
       string controlUrl="chrome-extension://"+extensionId+"/hub-control.html";
       // Without an open collector page, opens a background extension control page to send the
       // stop message from.
       await b.Tools.BrowserAsync("Target.createTarget",new{url=controlUrl,background=true});
       // Waits up to 30 × 100 ms for the control page to report an extension runtime. If it never
       // does, the last control page found is still used.
       for(int attempt=0;attempt<30;attempt++){
        await Task.Delay(100);
        targets=await b.Tools.TargetsAsync();
        var control=targets.FirstOrDefault(delegate(Dictionary<string,object> t){return Json.Str(t,"type")=="page" && Json.Str(t,"url")==controlUrl;});
        collector=control;
        if(control==null)continue;
        var ready=await b.Tools.EvaluateAsync(control,"typeof chrome!=='undefined'&&!!chrome.runtime&&!!chrome.runtime.id");
        if(object.Equals(ready,true))break;
       }
       if(collector==null)throw new IOException("无法打开采集任务停止页面。");
       await b.Tools.EvaluateAsync(collector,"new Promise((resolve,reject)=>chrome.runtime.sendMessage({type:'STOP_TASK'},r=>chrome.runtime.lastError?reject(new Error(chrome.runtime.lastError.message)):r&&r.ok?resolve(true):reject(new Error(r&&r.error||'停止任务失败'))))");
      }
     }catch(Exception ex){Log("stop-task "+b.Profile.Id+" "+ex.Message);stopWarnings.Add(b.Profile.Name);}
    }
    try{if(b.Tools!=null)await b.Tools.BrowserAsync("Browser.close",new{});}
    catch{foreach(var h in b.Handles)Native.PostMessage(h,0x0010u,IntPtr.Zero,IntPtr.Zero);}
    var timer=Stopwatch.StartNew();
    while(!HasExited(b)&&timer.Elapsed.TotalSeconds<8)await Task.Delay(100);
    if(!HasExited(b)){try{b.Process.Kill();}catch{}}
   }
   if(b.Job!=IntPtr.Zero){Native.CloseHandle(b.Job);b.Job=IntPtr.Zero;}
   if(b.Process!=null){b.Process.Dispose();b.Process=null;}
   b.Handles.Clear();b.Current=IntPtr.Zero;b.Tools=null;b.Status="已关闭";
  }
  public async Task ShutdownAsync(){
   // Set before waiting on the gate, so a start loop or queued operation already running sees it
   // and exits early.
   stopping=true;watcher.Stop();
   await operations.WaitAsync();
   try{
    try{Save();}catch(Exception ex){Log("shutdown-save "+ex.Message);}
    // All browsers are stopped in parallel.
    await Task.WhenAll(live.Values.Select(delegate(LiveBrowser b){return StopAsync(b);}).ToArray());
    Log("shutdown complete");
   }finally{operations.Release();}
  }
  public void SaveExportSettings(string directory,IEnumerable<string> formats){
   string normalized=NormalizeExportDirectory(directory);
   List<string> normalizedFormats=NormalizeExportFormats(formats);
   string previousDirectory=Config.ExportDirectory;
   List<string> previousFormats=Config.ExportFormats;
   Config.ExportDirectory=normalized;
   Config.ExportFormats=normalizedFormats;
   try{Save();}
   catch{Config.ExportDirectory=previousDirectory;Config.ExportFormats=previousFormats;throw;}
   Notify();
  }
  static string NormalizeExportDirectory(string directory){
   if(string.IsNullOrWhiteSpace(directory))
    throw new ArgumentException("请选择采集结果保存文件夹。");
   if(!Path.IsPathRooted(directory))
    throw new ArgumentException("保存文件夹必须是完整路径，请点击选择文件夹。");
   string normalized=Path.GetFullPath(directory.Trim());
   if(File.Exists(normalized))
    throw new ArgumentException("保存位置是文件，请选择文件夹。");
   return normalized;
  }
  static List<string> NormalizeExportFormats(IEnumerable<string> formats){
   // Trims, lowercases and removes duplicates. For example, " CSV", "csv", "Json" becomes csv,
   // json. An empty list or any other value is rejected.
   var normalized=(formats??new string[0]).Select(delegate(string f){return (f??"").Trim().ToLowerInvariant();}).Distinct().ToList();
   if(normalized.Count==0 || normalized.Any(delegate(string f){return f!="csv" && f!="json" && f!="txt";}))
    throw new ArgumentException("至少选择一种有效格式：CSV、JSON 或 TXT。");
   return normalized;
  }
  public async Task<ExportResult> ExportAllAsync(){
   await operations.WaitAsync();
   try{
    if(stopping)throw new InvalidOperationException("工作台正在关闭，请稍后重试导出。");
    string directory=NormalizeExportDirectory(Config.ExportDirectory);
    List<string> formats=NormalizeExportFormats(Config.ExportFormats);
    // Copies only id and name, so the export uses the names as they were when it began.
    var profiles=Config.Profiles.Select(delegate(BrowserProfile p){return new BrowserProfile{Id=p.Id,Name=p.Name};}).ToArray();
    if(profiles.Length==0)throw new InvalidOperationException("当前没有浏览器可以导出。");
    var snapshots=new List<BrowserExportSnapshot>();
    var failures=new List<ExportFailure>();
    foreach(var profile in profiles){
     // The position counts both successes and failures. The third of five browsers shows 3/5.
     StatusText=string.Format("正在导出 {0}/{1}：{2}…",snapshots.Count+failures.Count+1,profiles.Length,profile.Name);Notify();
     try{
      LiveBrowser b;
      if(!live.TryGetValue(profile.Id,out b)||HasExited(b)||b.Tools==null)throw new InvalidOperationException("浏览器未运行，请先重启此浏览器后再导出。");
      var snapshot=await ReadExportSnapshotAsync(b);
      snapshot.BrowserId=profile.Id;snapshot.BrowserName=profile.Name;snapshots.Add(snapshot);
     }catch(Exception ex){failures.Add(new ExportFailure{BrowserId=profile.Id,BrowserName=profile.Name,Error=ExportReadError(ex)});Log("export-read-failed "+profile.Id+" "+ex.GetType().Name);}
    }
    StatusText="正在写入采集结果文件…";Notify();
    // Files are written on a pool thread, off the UI thread.
    var result=await Task.Run(delegate{return ExportFiles.Write(directory,formats,snapshots,failures);});
    StatusText=result.HasFailures?"部分数据已导出，请查看失败浏览器清单。":"全部浏览器导出完成，共 "+result.RecordCount+" 条记录。";Notify();
    return result;
   }catch{UpdateStatus();throw;}finally{operations.Release();}
  }
  static string ExportReadError(Exception ex){
   // Only the not-running message thrown above is passed through. Other errors map to fixed
   // messages by type.
   if(ex is InvalidOperationException && ex.Message.StartsWith("浏览器未运行"))return ex.Message;
   if(ex is TaskCanceledException || ex is TimeoutException)return "读取超时，请稍后重试。";
   if(ex is InvalidDataException)return "结果内容异常或不完整，请重试导出。";
   return "无法读取此浏览器的采集数据，请确认插件可用后重试。";
  }
  /// <summary>
  /// Opens a background export page, waits for `HubExport`, gets a token and part lengths from
  /// `begin`, reads records and metadata in chunks, checks the record count, and releases the
  /// token. The created tab is always closed, and any failure is rethrown after that.
  /// </summary>
  internal async Task<BrowserExportSnapshot> ReadExportSnapshotAsync(LiveBrowser browser){
   string exportUrl="chrome-extension://"+extensionId+"/hub-export.html";
   string createdId=null;Exception failure=null;Dictionary<string,object> page=null;
   BrowserExportSnapshot snapshot=null;
   try{
    var created=await browser.Tools.BrowserAsync("Target.createTarget",new{url=exportUrl,background=true,newWindow=false});
    createdId=Json.Str(Json.Obj(created["result"]),"targetId");
    for(int attempt=0;attempt<50;attempt++){
     var pages=await browser.Tools.TargetsAsync();
     page=pages.FirstOrDefault(delegate(Dictionary<string,object> t){return Json.Str(t,"id")==createdId;});
     if(page!=null){
      object ready=null;
      try{ready=await browser.Tools.EvaluateAsync(page,"typeof HubExport!=='undefined' && typeof HubExport.begin==='function'");}catch{}
      if(Equals(ready,true))break;
     }
     // After 50 tries, about 5 s, without a ready page, gives up with a timeout.
     if(attempt==49)throw new TimeoutException("等待导出页超时。");
     await Task.Delay(100);
    }
    var begin=Json.Obj(await browser.Tools.EvaluateAsync(page,"HubExport.begin()"));
    string token=Json.Str(begin,"token");
    string recordsJson=await ReadExportPartAsync(browser.Tools,page,token,"records",Convert.ToInt32(begin["recordsLength"]));
    string metadataJson=await ReadExportPartAsync(browser.Tools,page,token,"metadata",Convert.ToInt32(begin["metadataLength"]));
    var serializer=new JavaScriptSerializer();
    // Raised from the serializer's default limit so large results can be deserialized.
    serializer.MaxJsonLength=int.MaxValue;
    var raw=serializer.Deserialize<Dictionary<string,object>>(metadataJson);
    var rawRecords=serializer.Deserialize<List<Dictionary<string,object>>>(recordsJson);
    var creators=new List<Dictionary<string,object>>();
    snapshot=new BrowserExportSnapshot{BrowserId=browser.Profile.Id,BrowserName=browser.Profile.Name,CapturedAt=Json.Str(begin,"capturedAt"),RecordCount=Convert.ToInt32(begin["recordCount"]),CsvHeaders=Enumerable.Cast<object>((System.Collections.IEnumerable)begin["csvHeaders"]).Select(Convert.ToString).ToArray(),Payload=raw};
    // The records received must match the count that `begin` reported, or the snapshot is
    // rejected.
    if(rawRecords.Count!=snapshot.RecordCount)throw new InvalidDataException("快照条数不一致。");
    foreach(var item in rawRecords){
     creators.Add(Json.Obj(item["creator"]));
     snapshot.CsvRows.Add(Enumerable.Cast<object>((System.Collections.IEnumerable)item["csv"]).ToArray());
     string uid=Json.Str(item,"msSecUid");
     if(uid.Length>0)snapshot.MsSecUids.Add(uid);
    }
    // Creator objects taken from the records replace any `creators` entry in the metadata payload.
    raw["creators"]=creators;
    await browser.Tools.EvaluateAsync(page,"HubExport.release("+Json.Write(token)+")");
   }catch(Exception ex){failure=ex;}finally{
    if(createdId!=null){try{await browser.Tools.BrowserAsync("Target.closeTarget",new{targetId=createdId});}catch{Log("export-close-target "+browser.Profile.Id);}}
   }
   if(failure!=null)throw failure;
   return snapshot;
  }
  /// <summary>
  /// Reads one part in 262144-character slices. A length of 600000 reads at offsets 0, 262144 and
  /// 524288, and the last slice is 75712 characters. A length of 0 makes no calls and returns an
  /// empty string.
  /// </summary>
  static async Task<string> ReadExportPartAsync(DevTools tools,Dictionary<string,object> page,string token,string part,int length){
   if(length<0)throw new InvalidDataException("导出长度无效。");
   var text=new StringBuilder();
   for(int offset=0;offset<length;offset+=262144){
    var value=await tools.EvaluateAsync(page,"HubExport.chunk("+Json.Write(token)+","+Json.Write(part)+","+offset+",262144)");
    string encoded=Convert.ToString(value);
    // Each slice must be exactly the expected length, so a short or changed part is rejected
    // rather than joined incomplete.
    if(encoded.Length!=Math.Min(262144,length-offset))throw new InvalidDataException("导出分块长度不一致。");
    text.Append(encoded);
   }
   return text.ToString();
  }
 }
}
