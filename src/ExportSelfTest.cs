/*
 * Runs an end-to-end export check against live browser windows: it seeds the extension's local
 * storage in two windows through evaluated scripts, records their state, then runs the
 * controller's export several times and inspects the files written. Each assertion goes through
 * Check, which stops the run at the first failure. Steps depend on earlier ones: saved settings,
 * seeded rows and the restored connection carry forward. It ends by saving a PNG of the form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CollectorHub {
  internal static class ExportSelfTest {
    /// <summary>
    /// Needs at least two profiles, each with a live connection and an open collector page;
    /// profiles[0] and profiles[1] receive the seed data.
    /// </summary>
    internal static async Task RunAsync(HubForm form, HubController controller, string output, List<string> checks) {
      var profiles = controller.Profiles.ToArray();
      var live = controller.Live[profiles[0].Id];
      var live2 = controller.Live[profiles[1].Id];
      var page = await Page(controller, live);
      var page2 = await Page(controller, live2);
      // Seeds 205 rows: row 0 has a formula-like nickname, row 1 a 20-digit ID, and row 2 a
      // signature with quotes, a comma and a newline. Every row shares one parent ID, and the task
      // and config carry secret fields that must not appear in any export.
      await live.Tools.EvaluateAsync(page,
          "(()=>{const rows=Array.from({length:205},(_,i)=>({nickname:i===0?'=1+1':'博主'+i,douyinId:i===1?'12345678901234567890':'ID'+i,secUid:'MS4wLjABAAAA_HUB_'+i,profileUrl:'https://www.douyin.com/user/MS4wLjABAAAA_HUB_'+i,parentSecUid:'MS_PARENT_ONLY',profileSignature:i===2?'含引号\"与逗号,换行\\n尾行':'',followerCount:i*100,recommendationStatus:'scanned',recommendedVideoUrl:'https://www.douyin.com/video/7000000000000000001'}));return chrome.storage.local.set({douyinCollectorTask:{schemaVersion:9,id:'export-test',phase:'stopped',results:rows,failures:[],sourceUrl:'https://www.douyin.com/video/7000000000000000000',secret:'TASK_PRIVATE_MUST_NOT_EXPORT'},douyinCollectorDingTalkConfig:{enabled:false,webhook:'CONFIG_PRIVATE_MUST_NOT_EXPORT',secret:'CONFIG_SECRET_MUST_NOT_EXPORT'}}).then(()=>true)})()");
      // Adds 4 rows: a duplicate of row 0, one whose profile URL disagrees with its ID, an ID
      // without the MS prefix, and a bare MS.
      await live2.Tools.EvaluateAsync(page2,
          "chrome.storage.local.set({douyinCollectorTask:{schemaVersion:9,id:'export-test-2',phase:'stopped',failures:[],results:[{nickname:'重复作者',secUid:'MS4wLjABAAAA_HUB_0'},{nickname:'修正主页',secUid:'MS_STALE',profileUrl:'https://www.douyin.com/user/MS_CORRECT'},{nickname:'非MS',secUid:'ABC_NOT_MS'},{nickname:'过短',secUid:'MS'}]}}).then(()=>true)");
      // Records task storage, the active tab, the active profile and the page-target count, so
      // they can be compared after export.
      var beforeHash = Convert.ToString(await live.Tools.EvaluateAsync(page,
          "chrome.storage.local.get('douyinCollectorTask').then(x=>JSON.stringify(x))"));
      var beforeActive = Convert.ToString(await live.Tools.EvaluateAsync(page,
          "chrome.tabs.query({active:true,currentWindow:true}).then(x=>String(x[0].id))"));
      var beforeActiveProfile = controller.Config.ActiveId;
      var beforePages = (await live.Tools.TargetsAsync()).Count(t => Json.Str(t, "type") == "page");
      var folder = Path.Combine(output, "自定义采集结果");
      controller.SaveExportSettings(folder, new[] { "csv", "json", "txt" });
      var stored = new ConfigStore(controller.DataRoot).Load();
      Check(stored.ExportDirectory == folder && stored.ExportFormats.Count == 3, "导出格式和自定义目录可保存并重读", checks);
      var result = await controller.ExportAllAsync();
      // 209 is 205 plus 4, so the record count is taken before de-duplication or filtering.
      Check(!result.HasFailures && result.RecordCount == 209, "一键读取全部 5 个浏览器，超过 200 条也完整汇总", checks);
      Check(result.Files.Count >= 3 && result.Files.Any(p => p.EndsWith(".csv")) && result.Files.Any(p => p.EndsWith(".txt")), "CSV、JSON、TXT 可同时导出", checks);
      var txt = result.Files.Single(p => p.EndsWith(".txt"));
      var ids = File.ReadAllLines(txt);
      // 206 is the 205 distinct first-window IDs plus MS_CORRECT. The duplicate, the non-MS ID and
      // the bare MS are dropped, and MS_STALE is replaced by the ID taken from its profile URL.
      Check(ids.Length == 206 && ids.Distinct().Count() == 206 && ids.All(id => id.StartsWith("MS", StringComparison.Ordinal))
          && ids.Contains("MS_CORRECT") && !ids.Contains("MS_STALE") && !ids.Contains("MS_PARENT_ONLY") && !ids.Contains("MS"), "TXT 每行一个 MS 标识、跨窗口去重、按主页纠正且不混入父博主", checks);
      var csv = result.Files.Single(p => p.EndsWith(".csv"));
      var bytes = File.ReadAllBytes(csv);
      var csvText = File.ReadAllText(csv);
      // Bytes 239, 187 and 191 are the UTF-8 byte order mark. The apostrophe prefixes show that
      // the formula-like and long numeric cells were neutralised, and HUB_204 shows that the last
      // row past 200 was kept.
      Check(bytes[0] == 239 && bytes[1] == 187 && bytes[2] == 191 && csvText.Contains("来源浏览器") && csvText.Contains("'=1+1") && csvText.Contains("'12345678901234567890") && csvText.Contains("MS4wLjABAAAA_HUB_204"), "CSV 保留来源、末条数据、中文编码与长数字/公式防护", checks);
      var json = result.Files.Where(p => p.EndsWith(".json")).ToArray();
      Check(json.Any(p => File.ReadAllText(p).Contains("MS4wLjABAAAA_HUB_204")), "JSON 包含全部博主结果", checks);
      Check(result.Files.All(p => !File.ReadAllText(p).Contains("PRIVATE_MUST_NOT_EXPORT") && !File.ReadAllText(p).Contains("CONFIG_SECRET_MUST_NOT_EXPORT")), "导出不包含任务额外凭据字段或钉钉设置", checks);
      var afterHash = Convert.ToString(await live.Tools.EvaluateAsync(page,
          "chrome.storage.local.get('douyinCollectorTask').then(x=>JSON.stringify(x))"));
      var afterActive = Convert.ToString(await live.Tools.EvaluateAsync(page,
          "chrome.tabs.query({active:true,currentWindow:true}).then(x=>String(x[0].id))"));
      var unchanged = beforeHash == afterHash && controller.Config.ActiveId == beforeActiveProfile && beforeActive == afterActive
          && (await live.Tools.TargetsAsync()).Count(t => Json.Str(t, "type") == "page") == beforePages;
      Check(unchanged, "导出不修改采集任务、不切换当前页，临时导出页已清理", checks);
      var again = await controller.ExportAllAsync();
      // The first export's TXT file must still exist after the second run.
      Check(again.DirectoryPath != result.DirectoryPath && File.Exists(txt) && Path.GetFileName(txt).Contains(DateTime.Now.ToString("yyyy-MM-dd")), "重复导出不覆盖，文件名包含日期", checks);
      controller.SaveExportSettings(folder, new[] { "txt" });
      var txtOnly = await controller.ExportAllAsync();
      Check(txtOnly.Files.Count(p => p.EndsWith(".txt")) == 1 && !txtOnly.Files.Any(p => p.EndsWith(".csv")), "可以单独选择 TXT 格式", checks);

      var failedProfile = profiles[profiles.Length - 1];
      var failedLive = controller.Live[failedProfile.Id];
      // Setting Tools to null makes one browser unreadable. The finally block restores it even if
      // export throws, so later steps can still reach that window.
      var tools = failedLive.Tools; failedLive.Tools = null; ExportResult failed = null;
      try { failed = await controller.ExportAllAsync(); } finally { failedLive.Tools = tools; }
      Check(failed.HasFailures && failed.Summary.Contains(failedProfile.Name), "读取失败明确列出浏览器且标记部分导出", checks);
      // Removing the seed data from both windows leaves nothing to export.
      await live.Tools.EvaluateAsync(page, "chrome.storage.local.remove(['douyinCollectorTask','douyinCollectorDingTalkConfig']).then(()=>true)");
      await live2.Tools.EvaluateAsync(page2, "chrome.storage.local.remove('douyinCollectorTask').then(()=>true)");
      var empty = await controller.ExportAllAsync();
      Check(empty.RecordCount == 0 && empty.Summary.Contains("0"), "全部为空时明确显示 0 条数据", checks);

      controller.Activate(profiles[0].Id);
      form.Activate();
      await Task.Delay(300);
      // Copies the screen area under the form, so any window covering it is captured too.
      using (var bitmap = new System.Drawing.Bitmap(form.Width, form.Height))
      using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) { graphics.CopyFromScreen(form.Location, System.Drawing.Point.Empty, form.Size); bitmap.Save(Path.Combine(output, "export-workbench.png"), System.Drawing.Imaging.ImageFormat.Png); }
    }
    private static void Check(bool condition, string name, List<string> checks) {
      // Throws on the first false condition, so checks holds only passed names, in run order.
      if (!condition) throw new Exception("验收失败：" + name); checks.Add(name);
    }
    private static async Task<Dictionary<string, object>> Page(HubController c, LiveBrowser b) {
      var targets = await b.Tools.TargetsAsync();
      // First throws if no page target's URL starts with CollectorUrl.
      return targets.First(t => Json.Str(t, "type") == "page" && Json.Str(t, "url").StartsWith(c.CollectorUrl));
    }
  }
}
