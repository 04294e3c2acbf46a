/*
 * The program's start: CollectorHub.exe [--data DIR] [--browser FILE] [--extension DIR]
 * [--export-self-test OUTDIR]. The defaults are data, chrome/chrome.exe and extension beside the
 * exe. With --export-self-test, once the form is initialized it adds browsers until five are
 * listed, runs ExportSelfTest, prints each passed check and a closing count, then closes; the exit
 * code is 0 only when every check passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace CollectorHub {
 static class Program {
  [STAThread]
  static int Main(string[] args){
   string dir=AppDomain.CurrentDomain.BaseDirectory;
   var options=new Dictionary<string,string>{{"--data",Path.Combine(dir,"data")},{"--browser",Path.Combine(dir,"chrome","chrome.exe")},{"--extension",Path.Combine(dir,"extension")},{"--export-self-test",null}};
   for(int i=0;i<args.Length;i++){
    if(!options.ContainsKey(args[i])||i+1>=args.Length){Console.Error.WriteLine("用法：CollectorHub.exe [--data DIR] [--browser FILE] [--extension DIR] [--export-self-test OUTDIR]");return 2;}
    options[args[i]]=args[++i];
   }
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   HubController controller;
   try{controller=new HubController(options["--data"],options["--browser"],options["--extension"]);}
   catch(Exception ex){MessageBox.Show(ex.Message,"CollectorHub",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
   var form=new HubForm(controller);int code=0;
   string output=options["--export-self-test"];
   if(output!=null)form.Shown+=async delegate{
    var checks=new List<string>();string failure=null;
    try{
     await form.Initialization;
     while(controller.Profiles.Count<5)await controller.AddAsync("浏览器 "+(controller.Profiles.Count+1));
     Directory.CreateDirectory(output);
     await ExportSelfTest.RunAsync(form,controller,output,checks);
    }catch(Exception ex){failure=ex.Message;}
    foreach(var check in checks)Console.WriteLine("通过："+check);
    if(failure!=null)Console.WriteLine("失败："+failure);
    Console.WriteLine("{0} passed, {1} failed",checks.Count,failure==null?0:1);
    code=failure==null?0:1;form.Close();
   };
   Application.Run(form);
   return code;
  }
 }
}
