/*
 * Drives browser processes through HubController and HubForm to check restart, removal and
 * restore, adoption of a second window, tab opening, and shutdown over a failed DevTools
 * connection. Each test builds a Hub with named profiles, which refuses to start unless all of
 * them reach Ready; disposing the Hub shuts down, closes the form and deletes the data folder.
 * Calls reach one shared UI thread through Hub.Ui while the test thread blocks, so parallel runs
 * are turned off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CollectorHub.Tests {
  /// <summary>
  /// Hosts HubForm and its HubController on one UI thread, as the program does, with the stand-in
  /// Chrome and extension; Ui runs a job there and waits for it.
  /// </summary>
  sealed class Hub : IDisposable {
    /// <summary>
    /// Static, so every Hub in the run shares one UI thread, started when the class is first used.
    /// </summary>
    static readonly WindowsFormsSynchronizationContext ui = StartUi();
    internal readonly string Data = Path.Combine(Path.GetTempPath(), "hub-browser-" + Guid.NewGuid().ToString("N"));
    internal HubController Controller;
    HubForm form;
    readonly TaskCompletionSource<bool> closed = new TaskCompletionSource<bool>();
    static WindowsFormsSynchronizationContext StartUi() {
      // The event makes StartUi wait until the thread has stored its context.
      WindowsFormsSynchronizationContext context = null; var ready = new ManualResetEventSlim();
      // The context is the thread's own, as under a form's message loop, so that awaits in a job come
      // back to this thread.
      var thread = new Thread(() => {
        Application.EnableVisualStyles(); context = new WindowsFormsSynchronizationContext();
        // Application.Run with no form keeps the message loop turning for the thread's life;
        // IsBackground lets the test process end regardless.
        SynchronizationContext.SetSynchronizationContext(context); ready.Set(); Application.Run();
      }) { IsBackground = true };
      thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.Wait();
      return context;
    }
    internal Hub(params string[] names) {
      Ui(async () => {
        Controller = new HubController(Data, ControllerTests.Repo("stubs/chrome"), ControllerTests.Repo("stubs/extension"));
        form = new HubForm(Controller); form.FormClosed += delegate { closed.SetResult(true); }; form.Show();
        await form.Initialization;
        foreach (var name in names) await Controller.AddAsync(name);
        // A browser that did not start is reported with the controller's status line.
        if (Controller.Profiles.Any(p => Controller.GetStatus(p.Id) != BrowserTests.Ready)) throw new InvalidOperationException(Controller.StatusText);
        return true;
      });
    }
    /// <summary>
    /// Posts the job to the UI context and blocks the test thread for at most 120000 ms, two
    /// minutes; a job's exception is set on the task, so Result rethrows it wrapped in an
    /// AggregateException.
    /// </summary>
    internal T Ui<T>(Func<Task<T>> job) {
      var done = new TaskCompletionSource<T>();
      ui.Post(async delegate { try { done.SetResult(await job()); } catch (Exception ex) { done.SetException(ex); } }, null);
      if (!done.Task.Wait(120000)) throw new TimeoutException();
      return done.Task.Result;
    }
    /// <summary>
    /// Searches archived profiles too, so a removed browser can still be looked up by name; an
    /// unknown name throws from First.
    /// </summary>
    internal LiveBrowser Live(string name) { return Ui(() => Task.FromResult(Controller.Live[Controller.Profiles.Concat(Controller.Config.ArchivedProfiles).First(p => p.Name == name).Id])); }
    internal string Status(string name) { return Ui(() => Task.FromResult(Controller.GetStatus(Controller.Profiles.First(p => p.Name == name).Id))); }
    /// <summary>Evaluates a script in the browser's first page whose URL starts with the given one.</summary>
    internal object Evaluate(LiveBrowser b, string url, string script) {
      return Ui(async () => await b.Tools.EvaluateAsync((await b.Tools.TargetsAsync()).First(t => Json.Str(t, "type") == "page" && Json.Str(t, "url").StartsWith(url)), script));
    }
    internal Dictionary<string, object>[] Pages(LiveBrowser b) { return Ui(async () => (await b.Tools.TargetsAsync()).Where(t => Json.Str(t, "type") == "page").ToArray()); }
    internal static bool Exited(int pid) { try { Process.GetProcessById(pid); return false; } catch (ArgumentException) { return true; } }
    /// <summary>
    /// Polls up to 100 times, 100 ms apart (about ten seconds), then asserts the condition one last
    /// time.
    /// </summary>
    internal static void WaitFor(Func<bool> condition) { for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100); Assert.True(condition()); }
    public void Dispose() {
      // Shuts down first, so that a warning left by a failed check does not wait in a message box.
      Ui(async () => { await Controller.ShutdownAsync(); Controller.ConsumeWarning(); form.Close(); return true; });
      // Waits up to 60 s for FormClosed; a data folder that cannot be deleted is left behind
      // instead of failing the test.
      closed.Task.Wait(60000);
      try { Directory.Delete(Data, true); } catch (IOException) { }
    }
  }

  public class BrowserTests {
    internal const string Ready = "运行中 · 插件就绪";
    /// <summary>
    /// Reads the phase of the collector task from the extension's local storage, evaluated in the
    /// collector page.
    /// </summary>
    const string Phase = "chrome.storage.local.get('douyinCollectorTask').then(x=>x.douyinCollectorTask&&x.douyinCollectorTask.phase)";

    /// <summary>
    /// Runs once with the collector tab left open and once with every collector tab closed before
    /// the restart.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RestartStopsTheRunningTaskAndStartsANewProcess(bool collectorClosed) {
      using (var hub = new Hub("甲")) {
        var b = hub.Live("甲"); string collector = hub.Controller.CollectorUrl;
        // Starts a collection from the collector page, then waits until it runs.
        hub.Evaluate(b, collector, "document.querySelector('#start-button').click();true");
        Hub.WaitFor(() => Equals(hub.Evaluate(b, collector, Phase), "running"));
        if (collectorClosed) {
          // Another tab keeps the window, and so the browser, open.
          hub.Ui(() => b.Tools.BrowserAsync("Target.createTarget", new { url = "about:blank" }));
          foreach (var page in hub.Pages(b).Where(t => Json.Str(t, "url").StartsWith(collector)))
            hub.Ui(() => b.Tools.BrowserAsync("Target.closeTarget", new { targetId = Json.Str(page, "id") }));
        }
        int pid = b.Process.Id;
        hub.Ui(async () => { await hub.Controller.RestartAsync(b.Profile.Id); return true; });
        var again = hub.Live("甲");
        Assert.Equal(Ready, hub.Status("甲"));
        Assert.NotEqual(pid, again.Process.Id);
        // Phase stopped shows the running task was stopped, and finding the collector page shows
        // it is open again even when it had been closed.
        Assert.Equal("stopped", hub.Evaluate(again, collector, Phase));
        Assert.Equal("", hub.Controller.ConsumeWarning());
      }
    }

    [Fact]
    public void RemoveArchivesAndClosesThenRestoreRunsAgain() {
      using (var hub = new Hub("甲", "乙")) {
        var b = hub.Live("甲"); int pid = b.Process.Id; string id = b.Profile.Id;
        hub.Ui(async () => { await hub.Controller.RemoveAsync(id); return true; });
        // Checked straight after RemoveAsync, so the process must be gone by the time RemoveAsync
        // completes.
        Assert.True(Hub.Exited(pid));
        Assert.DoesNotContain(hub.Controller.Profiles, p => p.Id == id);
        Assert.Contains(hub.Controller.Config.ArchivedProfiles, p => p.Id == id);
        // The active id moves to the first remaining profile, here 乙.
        Assert.Equal(hub.Controller.Profiles[0].Id, hub.Controller.Config.ActiveId);
        Assert.Equal("未启动", hub.Ui(() => Task.FromResult(hub.Controller.GetStatus(id))));
        hub.Ui(async () => { await hub.Controller.RestoreAsync(id); return true; });
        Assert.Contains(hub.Controller.Profiles, p => p.Id == id);
        Assert.Empty(hub.Controller.Config.ArchivedProfiles);
        Assert.Equal(Ready, hub.Status("甲"));
        // A fresh ConfigStore reads hub.json, so the restored profile's activation was saved to
        // disk.
        Assert.Equal(id, new ConfigStore(hub.Data).Load().ActiveId);
      }
    }

    [Fact]
    public void SecondWindowIsAdoptedAndCycled() {
      using (var hub = new Hub("甲")) {
        var b = hub.Live("甲"); var first = b.Current;
        hub.Ui(() => b.Tools.BrowserAsync("Target.createTarget", new { url = "about:blank", newWindow = true }));
        // The new window is adopted asynchronously, hence the wait for a count of two.
        Hub.WaitFor(() => hub.Ui(() => Task.FromResult(hub.Controller.SubwindowCount)) == 2);
        Assert.NotEqual(first, b.Current);
        Assert.True(Native.IsWindowVisible(b.Current) && !Native.IsWindowVisible(first));
        hub.Ui(() => { hub.Controller.CycleSubwindow(); return Task.FromResult(true); });
        Assert.Equal(first, b.Current);
        Assert.True(Native.IsWindowVisible(first));
        Assert.False(Native.IsWindowVisible(b.Handles[1]));
      }
    }

    [Fact]
    public void OpenSiteAddsATabAndOpenCollectorBringsItsTabForward() {
      using (var hub = new Hub("甲")) {
        var b = hub.Live("甲"); int pages = hub.Pages(b).Length; string collector = hub.Controller.CollectorUrl;
        hub.Ui(async () => { await hub.Controller.OpenSiteAsync(); return true; });
        // Checked straight away: exactly one page is added before OpenSiteAsync completes.
        Assert.Equal(pages + 1, hub.Pages(b).Length);
        Hub.WaitFor(() => hub.Pages(b).Any(t => Json.Str(t, "url").StartsWith("https://www.douyin.com/")));
        // The collector page turns hidden once the new tab is in front.
        Hub.WaitFor(() => Equals(hub.Evaluate(b, collector, "document.visibilityState"), "hidden"));
        hub.Ui(async () => { await hub.Controller.OpenCollectorAsync(); return true; });
        // OpenCollectorAsync adds no page; it brings the existing collector tab forward.
        Assert.Equal(pages + 1, hub.Pages(b).Length);
        Hub.WaitFor(() => Equals(hub.Evaluate(b, collector, "document.visibilityState"), "visible"));
        Assert.Equal("采集工作台", hub.Evaluate(b, collector, "document.title"));
      }
    }

    [Fact]
    public void ShutdownWithAFailedConnectionStillClosesAndWarns() {
      using (var hub = new Hub("甲")) {
        var b = hub.Live("甲"); int pid = b.Process.Id;
        // Port 0 lets the system pick a free port, and stopping the listener leaves nothing on it,
        // so the replaced DevTools connection cannot connect.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        b.Tools = new DevTools(port);
        hub.Ui(async () => { await hub.Controller.ShutdownAsync(); return true; });
        // Even with that connection failing, the shutdown ends the process and leaves a warning
        // that names the profile.
        Assert.True(Hub.Exited(pid));
        Assert.StartsWith("甲 的停止状态未能确认", hub.Controller.ConsumeWarning());
      }
    }
  }
}
