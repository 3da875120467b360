[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Mamluk.Launcher.Tests {
  using System;
  using System.IO;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Windows.Forms;
  using Xunit;

  // The launcher's window as Program.Run joins it, under Xvfb, with the WebView2 stand-in taking
  // the page's part: each line of Console.In is a message from the page, and what the form posts
  // or serves is written to Console.Out.
  public class WindowTests : IDisposable {
    private readonly string home = Path.Combine(Path.GetTempPath(), "mamluk-test-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter output = new StringWriter();
    private readonly TextReader savedIn = Console.In;
    private readonly TextWriter savedOut = Console.Out;
    internal LauncherForm Form;

    public WindowTests() { Bootstrap.HookLibraries(); }

    public void Dispose() {
      Console.SetIn(this.savedIn); Console.SetOut(this.savedOut);
      try { Directory.Delete(this.home, true); } catch (IOException) {}
    }

    // Starts the window on a thread of its own with the page's messages, and waits for "ready".
    internal string Open(string site, params string[] pageSays) {
      Console.SetIn(new StringReader(string.Join("\n", pageSays) + "\n"));
      Console.SetOut(TextWriter.Synchronized(this.output));
      var shown = new TaskCompletionSource<bool>();
      var thread = new Thread(() => {
        Directory.CreateDirectory(this.home);
        Assert.True(EngineSetup.EngineInstalled(this.home));
        var model = new LauncherModel(new Updater(site, this.home), new AccountClient(site), new AccountStore(this.home));
        this.Form = new LauncherForm(model, site, this.home);
        model.Start();
        this.Form.Shown += (s, e) => shown.TrySetResult(true);
        Application.Run(this.Form);
      });
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      Assert.True(shown.Task.Wait(30000), "the window did not open");
      Assert.True(this.Form.PageLoaded.Task.Wait(30000), "the page never said ready");
      return this.Said(pageSays.Length);
    }

    // What has been written so far, once the window has handled every message the page sent.
    internal string Said(int messages) {
      Thread.Sleep(200 + 100 * messages);
      this.Form.Invoke((Action) (() => {}));
      return this.output.ToString();
    }

    internal void Close() { this.Form.Invoke((Action) this.Form.Close); }

    [Fact]
    public void ReadyPostsTheStateAndUnknownCommandsChangeNothing() {
      var said = this.Open("http://127.0.0.1:1/", "{\"cmd\":\"ready\"}", "{\"cmd\":\"fly\"}", "{\"cmd\":\"open\",\"link\":\"http://127.0.0.1:1/\"}", "{\"nocmd\":1}", "{\"cmd\":\"ready\"}");
      var states = Array.FindAll(said.Split('\n'), line => line.StartsWith("{\"game\""));
      Assert.True(states.Length >= 2);
      Assert.Equal(states[states.Length - 2], states[states.Length - 1]);
      Assert.Contains("\"phase\":\"SignedOut\"", states[states.Length - 1]);
      Assert.Contains("The game server cannot be reached", states[states.Length - 1]);
      Assert.True(this.Form.Visible);
      Assert.Equal(FormWindowState.Normal, this.Form.WindowState);
      this.Close();
    }

    [Fact]
    public async Task EngineInstallFromAnUnreachableAddressFailsAndLeavesNoInstaller() {
      var folder = Path.Combine(this.home, "downloads");
      var setup = new EngineSetup("http://127.0.0.1:1/setup.exe", folder, () => true);
      Assert.False(await setup.Install(CancellationToken.None));
      Assert.Empty(Directory.GetFiles(folder));
    }
  }
}
