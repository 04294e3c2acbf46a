/*
 * Checks HubController behaviour that needs no running browser: refusing a missing browser
 * executable, validating and normalizing export settings, and ExportAllAsync failing before any
 * file is written. Each test gets its own temporary data folder, deleted in Dispose.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace CollectorHub.Tests {
  public class ControllerTests : IDisposable {
    /// <summary>
    /// Resolves a path four directory levels above the test assembly's folder.
    /// </summary>
    internal static string Repo(string path) { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..", path)); }
    readonly string data = Path.Combine(Path.GetTempPath(), "hub-data-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(data)) Directory.Delete(data, true); }
    HubController NewController() { return new HubController(data, Repo("stubs/chrome"), Repo("stubs/extension")); }

    [Fact]
    public void MissingChromeIsRefused() {
      Assert.Contains("未找到内置 Chrome", Assert.Throws<FileNotFoundException>(() => new HubController(data, Path.Combine(data, "chrome.exe"), Repo("stubs/extension"))).Message);
    }

    [Fact]
    public void ExportSettingsAreCheckedNormalizedAndSaved() {
      var controller = NewController();
      // A blank path, a relative path, a file path, an empty format list and an unknown format are
      // each refused with ArgumentException, and after all of them no export folder is stored.
      Assert.Contains("请选择", Assert.Throws<ArgumentException>(() => controller.SaveExportSettings(" ", new[] { "csv" })).Message);
      Assert.Contains("完整路径", Assert.Throws<ArgumentException>(() => controller.SaveExportSettings("relative", new[] { "csv" })).Message);
      Directory.CreateDirectory(data);
      File.WriteAllText(Path.Combine(data, "file"), "");
      Assert.Contains("是文件", Assert.Throws<ArgumentException>(() => controller.SaveExportSettings(Path.Combine(data, "file"), new[] { "csv" })).Message);
      Assert.Throws<ArgumentException>(() => controller.SaveExportSettings(data, new string[0]));
      Assert.Throws<ArgumentException>(() => controller.SaveExportSettings(data, new[] { "csv", "pdf" }));
      Assert.Null(controller.Config.ExportDirectory);

      var folder = Path.Combine(data, "导出");
      // Formats are trimmed, lower-cased and deduplicated in first-seen order, so " CSV", "csv",
      // "Json" become csv and json; the folder need not exist yet.
      controller.SaveExportSettings(folder, new[] { " CSV", "csv", "Json" });
      var stored = new ConfigStore(data).Load();
      Assert.Equal(folder, stored.ExportDirectory);
      Assert.Equal(new[] { "csv", "json" }, stored.ExportFormats);
    }

    [Fact]
    public async Task ExportAllNeedsARunningBrowser() {
      var controller = NewController();
      controller.SaveExportSettings(Path.Combine(data, "out"), new[] { "txt" });
      Assert.Contains("没有浏览器", (await Assert.ThrowsAsync<InvalidOperationException>(() => controller.ExportAllAsync())).Message);
      // Added straight to the list, so the profile is never started.
      controller.Profiles.Add(ConfigStore.NewProfile("未启动"));
      var error = await Assert.ThrowsAsync<InvalidOperationException>(() => controller.ExportAllAsync());
      Assert.Contains("所有浏览器的数据均读取失败", error.Message);
      Assert.Contains("未启动", error.Message);
      // A failed export leaves no output folder behind.
      Assert.False(Directory.Exists(Path.Combine(data, "out")));
    }
  }
}
