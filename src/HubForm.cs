/*
 * The main window: the browser list with each profile's status on the left, a button for every
 * workbench job under it, the host panel that the embedded browser windows fill, and a status
 * line that follows the controller's Changed event. Initialization starts when the form is shown,
 * and closing waits for the controller's shutdown first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CollectorHub {
 /// <summary>
 /// Every button, and the start-up in OnShown, goes through Run, so a failing job ends in a warning
 /// box and the list is rebuilt either way.
 /// </summary>
 public sealed class HubForm:Form {
  readonly HubController controller;
  readonly ListBox list=new ListBox{Dock=DockStyle.Fill,IntegralHeight=false};
  readonly Panel host=new Panel{Dock=DockStyle.Fill,BackColor=Color.White};
  readonly Label status=new Label{Dock=DockStyle.Bottom,Height=24,TextAlign=ContentAlignment.MiddleLeft};
  readonly Button cycle;
  /// <summary>
  /// True while ShowState refills the list, so the selection changes that the refill raises do not
  /// activate a browser.
  /// </summary>
  bool updating;
  /// <summary>
  /// The controller's start-up, begun when the form is first shown.
  /// </summary>
  internal Task Initialization {get;private set;}
  public HubForm(HubController controller){
   this.controller=controller;
   Text="CollectorHub 采集工作台";Size=new Size(1440,900);StartPosition=FormStartPosition.CenterScreen;
   // Ten 28-pixel buttons with the default margin of 3 above and below need 10 × 34 = 340 pixels,
   // which fits in the 345 here; WrapContents false keeps them in one column.
   var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=345,FlowDirection=FlowDirection.TopDown,WrapContents=false};
   // Docking is laid out from the last-added control back, so the buttons take the bottom first
   // and the list fills the rest.
   var side=new Panel{Dock=DockStyle.Left,Width=240};side.Controls.Add(list);side.Controls.Add(buttons);
   // By the same rule the status line spans the whole bottom edge beneath the side panel, and the
   // host fills what the side panel leaves.
   Controls.Add(host);Controls.Add(side);Controls.Add(status);
   // With two browsers the suggested name is 浏览器 3; a cancelled dialog gives null and adds
   // nothing.
   AddButton(buttons,"添加浏览器",async delegate{string name=Ask("添加浏览器","浏览器名称：","浏览器 "+(controller.Profiles.Count+1));if(name!=null)await controller.AddAsync(name);});
   AddButton(buttons,"重命名",delegate{var p=Selected();string name=p==null?null:Ask("重命名","新的名称：",p.Name);if(name!=null)controller.Rename(p.Id,name);return Task.FromResult(0);});
   AddButton(buttons,"重启浏览器",async delegate{var p=Selected();if(p!=null){await controller.RestartAsync(p.Id);ShowWarning();}});
   // Removal needs confirmation; the removed profile can be brought back through the restore
   // button.
   AddButton(buttons,"移除浏览器",async delegate{var p=Selected();if(p!=null&&MessageBox.Show(this,"移除“"+p.Name+"”？登录与数据会保留，可在“恢复浏览器”中找回。","移除浏览器",MessageBoxButtons.OKCancel)==DialogResult.OK){await controller.RemoveAsync(p.Id);ShowWarning();}});
   AddButton(buttons,"恢复浏览器",async delegate{var p=Choose();if(p!=null)await controller.RestoreAsync(p.Id);});
   cycle=AddButton(buttons,"下一个子窗口",delegate{controller.CycleSubwindow();return Task.FromResult(0);});
   AddButton(buttons,"打开采集插件",async delegate{await controller.OpenCollectorAsync();});
   AddButton(buttons,"打开抖音",async delegate{await controller.OpenSiteAsync();});
   AddButton(buttons,"导出设置",delegate{ExportSettings();return Task.FromResult(0);});
   AddButton(buttons,"一键导出全部",async delegate{var result=await controller.ExportAllAsync();MessageBox.Show(this,result.Summary+Environment.NewLine+"保存位置："+result.DirectoryPath,"导出完成");});
   // Only a selection the user made, and one that differs from the active id, activates a browser.
   list.SelectedIndexChanged+=delegate{var p=Selected();if(!updating&&p!=null&&p.Id!=controller.Config.ActiveId)controller.Activate(p.Id);};
   controller.SetHost(host);
   // BeginInvoke posts ShowState to the form's thread whatever thread raises Changed; it needs a
   // window handle, so earlier events are dropped and the direct call below fills the list
   // meanwhile.
   controller.Changed+=delegate{if(IsHandleCreated&&!IsDisposed)BeginInvoke((Action)ShowState);};
   ShowState();
  }
  /// <summary>
  /// Run catches and shows a start-up error, so Initialization completes normally even when the
  /// start-up fails.
  /// </summary>
  protected override void OnShown(EventArgs e){Initialization=Run(controller.InitializeAsync);base.OnShown(e);}
  /// <summary>
  /// The first close is cancelled until the shutdown has finished, then the form closes for real,
  /// posted so that it never runs inside the close that was cancelled.
  /// </summary>
  protected override async void OnFormClosing(FormClosingEventArgs e){
   // Once the controller reports IsStopping the close goes ahead; otherwise it is held for the
   // shutdown below.
   base.OnFormClosing(e);if(controller.IsStopping)return;
   e.Cancel=true;
   // A failing shutdown is only logged, so the window still closes.
   try{await controller.ShutdownAsync();}catch(Exception ex){controller.Log("shutdown "+ex.Message);}
   ShowWarning();BeginInvoke((Action)Close);
  }
  void ShowState(){
   updating=true;
   try{
    list.BeginUpdate();list.Items.Clear();
    foreach(var p in controller.Profiles)list.Items.Add(new Item{Profile=p,Text=p.Name+" · "+controller.GetStatus(p.Id)});
    // FindIndex gives -1 when no profile has the active id, which leaves nothing selected.
    list.SelectedIndex=controller.Profiles.FindIndex(delegate(BrowserProfile p){return p.Id==controller.Config.ActiveId;});
    list.EndUpdate();
   }finally{updating=false;}
   cycle.Text="下一个子窗口 ("+controller.SubwindowCount+")";status.Text=controller.StatusText;
  }
  sealed class Item {internal BrowserProfile Profile;internal string Text;public override string ToString(){return Text;}}
  BrowserProfile Selected(){var item=list.SelectedItem as Item;return item==null?null:item.Profile;}
  /// <summary>
  /// The click handler awaits Run, which catches every exception from the job, so none escapes the
  /// event.
  /// </summary>
  Button AddButton(Control parent,string text,Func<Task> job){var b=new Button{Text=text,Width=220,Height=28};b.Click+=async delegate{await Run(job);};parent.Controls.Add(b);return b;}
  /// <summary>
  /// Runs one job; its error is shown in a message box.
  /// </summary>
  async Task Run(Func<Task> job){try{await job();}catch(Exception ex){MessageBox.Show(this,ex.Message,"CollectorHub",MessageBoxButtons.OK,MessageBoxIcon.Warning);}ShowState();}
  void ShowWarning(){string warning=controller.ConsumeWarning();if(warning.Length>0)MessageBox.Show(this,warning,"CollectorHub",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
  /// <summary>
  /// A small dialog of the given controls over OK and cancel buttons; true when OK was pressed.
  /// </summary>
  bool Dialog(string title,params Control[] controls){
   // Height grows 30 pixels per control: two controls give 130, with the buttons at y 90 ending 12
   // pixels above the edge; the six of ExportSettings give 250, with the buttons at y 210.
   using(var dialog=new Form{Text=title,FormBorderStyle=FormBorderStyle.FixedDialog,StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false,ClientSize=new Size(420,70+30*controls.Length)}){
    for(int i=0;i<controls.Length;i++){controls[i].SetBounds(12,12+30*i,396,24);dialog.Controls.Add(controls[i]);}
    var ok=new Button{Text="确定",DialogResult=DialogResult.OK,Bounds=new Rectangle(236,30+30*controls.Length,80,28)};
    var cancel=new Button{Text="取消",DialogResult=DialogResult.Cancel,Bounds=new Rectangle(328,30+30*controls.Length,80,28)};
    dialog.Controls.Add(ok);dialog.Controls.Add(cancel);dialog.AcceptButton=ok;dialog.CancelButton=cancel;
    return dialog.ShowDialog(this)==DialogResult.OK;
   }
  }
  string Ask(string title,string prompt,string value){var box=new TextBox{Text=value};return Dialog(title,new Label{Text=prompt},box)?box.Text:null;}
  BrowserProfile Choose(){
   if(controller.Config.ArchivedProfiles.Count==0){MessageBox.Show(this,"没有已移除的浏览器。","恢复浏览器");return null;}
   var box=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
   foreach(var p in controller.Config.ArchivedProfiles)box.Items.Add(new Item{Profile=p,Text=p.Name});
   // The first entry is preselected and no typing is allowed, so on OK SelectedItem is always one
   // of these Items.
   box.SelectedIndex=0;
   return Dialog("恢复浏览器",new Label{Text="选择要恢复的浏览器："},box)?((Item)box.SelectedItem).Profile:null;
  }
  void ExportSettings(){
   var folder=new TextBox{Text=controller.Config.ExportDirectory??""};
   var browse=new Button{Text="选择文件夹…"};
   browse.Click+=delegate{using(var pick=new FolderBrowserDialog{SelectedPath=folder.Text}){if(pick.ShowDialog(this)==DialogResult.OK)folder.Text=pick.SelectedPath;}};
   // Tag keeps the lower-case key that is saved; the boxes start checked from the saved formats.
   var formats=new[]{"csv","json","txt"}.Select(delegate(string f){return new CheckBox{Text=f.ToUpperInvariant(),Tag=f,Checked=controller.Config.ExportFormats.Contains(f)};}).ToArray();
   var controls=new List<Control>{new Label{Text="采集结果保存文件夹："},folder,browse};controls.AddRange(formats);
   // Only OK saves; a blank, relative or file path, or an empty or unknown format list, is refused
   // with an exception, which Run shows, and nothing is stored.
   if(Dialog("导出设置",controls.ToArray()))controller.SaveExportSettings(folder.Text,formats.Where(delegate(CheckBox c){return c.Checked;}).Select(delegate(CheckBox c){return (string)c.Tag;}));
  }
 }
}
