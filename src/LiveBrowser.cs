/*
 * Plain mutable fields for one browser, with no locking or validation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
namespace CollectorHub {
internal sealed class LiveBrowser {
 internal BrowserProfile Profile;
 internal Process Process;
 internal IntPtr Job=IntPtr.Zero;
 internal IntPtr Current=IntPtr.Zero;
 internal DevTools Tools;
 /// <summary>
 /// Readonly fixes the list reference; its contents remain editable.
 /// </summary>
 internal readonly List<IntPtr> Handles=new List<IntPtr>();
 internal string Status="等待启动";
}
}
