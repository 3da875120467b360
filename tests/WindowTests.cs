[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Mamluk.Launcher.Tests {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Windows.Forms;
  using Xunit;

  // The launcher's window as Program.Run joins it, under Xvfb, with the WebView2 stand-in taking
  // the page's part: each line of Console.In is a message from the page, and what the form posts
  // or serves is written to Console.Out.
  public class WindowTests : IDisposable {
    // One home for the run, as the WebView2 loader is set up once a process.
    private static readonly string home = Path.Combine(Path.GetTempPath(), "mamluk-test-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter output = new StringWriter();
    private readonly TextReader savedIn = Console.In;
    private readonly TextWriter savedOut = Console.Out;
    internal LauncherForm Form;
    internal LauncherModel Model;

    public WindowTests() { Bootstrap.HookLibraries(); }

    public void Dispose() {
      Console.SetIn(this.savedIn); Console.SetOut(this.savedOut);
    }

    // Mono's Windows Forms keeps to one window thread for the whole test run.
    internal static readonly Control WindowThread = StartWindowThread();

    private static Control StartWindowThread() {
      var started = new TaskCompletionSource<Control>();
      var thread = new Thread(() => {
        var control = new Control();
        control.CreateControl();
        started.SetResult(control);
        Application.Run();
      }) { IsBackground = true };
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      return started.Task.Result;
    }

    // Opens the window with the page's messages, and waits for "ready".
    internal string Open(string site, params string[] pageSays) {
      Console.SetIn(new StringReader(string.Join("\n", pageSays) + "\n"));
      Console.SetOut(TextWriter.Synchronized(this.output));
      WindowThread.Invoke((Action) (() => {
        Directory.CreateDirectory(home);
        Assert.True(EngineSetup.EngineInstalled(home));
        this.Model = new LauncherModel(new Updater(site, home), new AccountClient(site), new AccountStore(home));
        this.Form = new LauncherForm(this.Model, site, home);
        this.Model.Start();
      }));
      // The page speaks once the model has settled, so that each state it is sent can be compared.
      Task.WaitAll(this.Model.Installing, this.Model.CheckingAccount, this.Model.FetchingNews);
      WindowThread.Invoke((Action) this.Form.Show);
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
    public void ThePageAndEveryFileItLinksAreServedFromTheExe() {
      var said = this.Open("http://127.0.0.1:1/", "{\"cmd\":\"ready\"}");
      Assert.Contains("served https://launcher.mamluk/index.html: 200 OK", said);
      Assert.Contains("Content-Type: text/html; charset=utf-8; Content-Security-Policy: default-src 'none'; script-src 'self'", said);
      string page;
      using (var stream = typeof(LauncherForm).Assembly.GetManifestResourceStream("web.index.html")) page = new StreamReader(stream).ReadToEnd();
      var links = System.Text.RegularExpressions.Regex.Matches(page, "(?:href|src)=\"([^\"#]+)\"");
      Assert.Equal(2, links.Count);
      var types = new Dictionary<string, string> { [".js"] = "text/javascript", [".css"] = "text/css" };
      this.Form.Invoke((Action) (() => {
        dynamic core = ((dynamic) this.Form.Controls[0]).CoreWebView2;
        foreach (System.Text.RegularExpressions.Match link in links) core.Navigate("https://launcher.mamluk/" + link.Groups[1].Value);
        core.Navigate("https://launcher.mamluk/missing.js");
      }));
      said = this.Said(0);
      foreach (System.Text.RegularExpressions.Match link in links)
        Assert.Contains("served https://launcher.mamluk/" + link.Groups[1].Value + ": 200 OK", said);
      foreach (System.Text.RegularExpressions.Match link in links)
        Assert.Matches(link.Groups[1].Value + ": 200 OK, [1-9][0-9]* bytes; Content-Type: " + types[Path.GetExtension(link.Groups[1].Value)] + ";", said);
      Assert.Contains("served https://launcher.mamluk/missing.js: 404 Not Found", said);
      this.Close();
    }

    [Fact]
    public async Task EngineInstallFromAnUnreachableAddressFailsAndLeavesNoInstaller() {
      var folder = Path.Combine(home, "downloads");
      var setup = new EngineSetup("http://127.0.0.1:1/setup.exe", folder, () => true);
      Assert.False(await setup.Install(CancellationToken.None));
      Assert.Empty(Directory.GetFiles(folder));
    }
  }
}
