/*
 * The Win32 window and job-object calls the controller makes, as P/Invoke to user32.dll and
 * kernel32.dll, and the helpers built on them: a lifetime job that kills its processes when its
 * handle closes, starting a process inside it, listing a process's browser windows and embedding
 * one window into another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace CollectorHub {
 internal static class Native {
  [DllImport("user32.dll")] internal static extern bool IsWindow(IntPtr h);
  [DllImport("user32.dll")] internal static extern bool IsIconic(IntPtr h);
  [DllImport("user32.dll")] internal static extern bool IsZoomed(IntPtr h);
  [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr h);
  [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr h,int command);
  [DllImport("user32.dll")] internal static extern bool SetWindowPos(IntPtr h,IntPtr after,int x,int y,int width,int height,uint flags);
  [DllImport("user32.dll",EntryPoint="GetWindowTextW",CharSet=CharSet.Unicode)] internal static extern int GetWindowText(IntPtr h,StringBuilder text,int max);
  [DllImport("user32.dll",EntryPoint="GetWindowTextLengthW")] static extern int GetWindowTextLength(IntPtr h);
  [DllImport("user32.dll",EntryPoint="PostMessageW")] internal static extern bool PostMessage(IntPtr h,uint message,IntPtr w,IntPtr l);
  [DllImport("kernel32.dll")] internal static extern bool CloseHandle(IntPtr h);
  delegate bool EnumWindowsProc(IntPtr h,IntPtr l);
  [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc callback,IntPtr l);
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h,out uint pid);
  [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr h,uint command);
  [DllImport("user32.dll",EntryPoint="GetWindowLongW")] static extern int GetWindowLong(IntPtr h,int index);
  [DllImport("user32.dll",EntryPoint="SetWindowLongW")] static extern int SetWindowLong(IntPtr h,int index,int value);
  [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr child,IntPtr parent);
  [DllImport("kernel32.dll",EntryPoint="CreateJobObjectW",CharSet=CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr attributes,string name);
  [DllImport("kernel32.dll")] static extern bool SetInformationJobObject(IntPtr job,int infoClass,IntPtr info,uint length);
  [DllImport("kernel32.dll")] static extern bool AssignProcessToJobObject(IntPtr job,IntPtr process);
  /// <summary>
  /// Sets JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE (0x2000) in the extended limit information (class 9),
  /// whose LimitFlags sit at offset 16 of a block of 144 bytes, or 112 in a 32-bit process.
  /// </summary>
  internal static IntPtr CreateLifetimeJob(){
   IntPtr job=CreateJobObject(IntPtr.Zero,null);if(job==IntPtr.Zero)return job;
   int length=IntPtr.Size==8?144:112;IntPtr info=Marshal.AllocHGlobal(length);
   try{for(int i=0;i<length;i++)Marshal.WriteByte(info,i,0);Marshal.WriteInt32(info,16,0x2000);SetInformationJobObject(job,9,info,(uint)length);}finally{Marshal.FreeHGlobal(info);}
   return job;
  }
  internal static Process StartOwned(string file,string args,IntPtr job){
   var process=Process.Start(new ProcessStartInfo(file,args){UseShellExecute=false});
   if(process!=null&&job!=IntPtr.Zero)AssignProcessToJobObject(job,process.Handle);
   return process;
  }
  /// <summary>
  /// The visible, unowned top-level windows of the process that have a title (GW_OWNER is 4).
  /// </summary>
  internal static List<IntPtr> BrowserWindows(int pid){
   var found=new List<IntPtr>();
   EnumWindows(delegate(IntPtr h,IntPtr l){uint owner;GetWindowThreadProcessId(h,out owner);if(owner==(uint)pid&&IsWindowVisible(h)&&GetWindow(h,4)==IntPtr.Zero&&GetWindowTextLength(h)>0)found.Add(h);return true;},IntPtr.Zero);
   return found;
  }
  /// <summary>
  /// Removes the caption, frame and popup styles, adds WS_CHILD and re-parents the window into the
  /// host (GWL_STYLE is -16).
  /// </summary>
  internal static void Embed(IntPtr child,IntPtr parent){
   int style=GetWindowLong(child,-16);
   SetWindowLong(child,-16,(style&~(0x00C00000|0x00040000|unchecked((int)0x80000000)))|0x40000000);
   SetParent(child,parent);
  }
 }
}
