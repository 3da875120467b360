/*
 * Checks whether the WebView2 runtime can be found and, when it cannot, downloads the runtime's
 * installer into a folder, runs it silently, then repeats the check to decide success.
 * RunWithWindow ties these together behind a small dialog: the install starts once the dialog is
 * shown, closing the dialog cancels it through a shared token, and a failure turns the dialog text
 * into a clickable pointer to the download page.
 */
namespace Mamluk.Launcher {
  using System;
  using System.Diagnostics;
  using System.IO;
  using System.Net.Http;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Windows.Forms;
  using Microsoft.Web.WebView2.Core;

  // The Microsoft runtime the launcher's window is drawn with. Most of
  // Windows has one already; where it is missing, Microsoft's own small
  // installer is downloaded and run while a small window explains.
  public sealed class EngineSetup {
    public const string MicrosoftInstaller = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    public const string MicrosoftPage = "https://developer.microsoft.com/microsoft-edge/webview2/consumer/";
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(5);
    private readonly string installerUrl;
    private readonly string folder;
    /// <summary>
    /// The check Install ends with, so success means the runtime is found afterwards, not that the
    /// installer returned a particular exit code.
    /// </summary>
    private readonly Func<bool> isInstalled;

    public EngineSetup(string installerUrl, string folder, Func<bool> isInstalled) {
      this.installerUrl = installerUrl; this.folder = folder; this.isInstalled = isInstalled;
    }

    public static bool EngineInstalled(string home) {
      try {
        // Puts the loader DLL in place first, since the version query goes through it.
        Bootstrap.UseLoader(home);
        // An empty version string, or any of the errors caught below, counts as not installed.
        return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString(null, null));
      } catch (Exception e) when (e is WebView2RuntimeNotFoundException || e is DllNotFoundException || e is IOException || e is UnauthorizedAccessException) { return false; }
    }

    public async Task<bool> Install(CancellationToken cancel) {
      var installer = Path.Combine(this.folder, "MicrosoftEdgeWebview2Setup.exe");
      try {
        Directory.CreateDirectory(this.folder);
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) })
        using (var source = await http.GetStreamAsync(this.installerUrl))
        using (var output = new FileStream(installer, FileMode.Create, FileAccess.Write, FileShare.None))
          await source.CopyToAsync(output, 81920, cancel);
        // Microsoft's own installer, run quietly.
        using (var running = Process.Start(new ProcessStartInfo(installer, "/silent /install") { UseShellExecute = false, CreateNoWindow = true })) {
          // Waits on a pool thread so the dialog stays responsive; an installer still running
          // after five minutes just ends the wait, and the check below decides.
          await Task.Run(() => running.WaitForExit((int) InstallTimeout.TotalMilliseconds), cancel);
        }
        return this.isInstalled();
      } catch (Exception e) when (e is IOException || e is HttpRequestException || e is UnauthorizedAccessException || e is System.ComponentModel.Win32Exception || (e is OperationCanceledException && !cancel.IsCancellationRequested)) {
        // Download, start and timeout failures give false; a cancellation the caller asked for is
        // not caught here and comes out as an exception.
        return false;
      } finally {
        // Runs on every path, removing the installer whether it ran, failed or was only partly
        // downloaded.
        try { File.Delete(installer); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {}
      }
    }

    // Shown once, before the launcher's own window exists; if the install
    // fails, the player is pointed to Microsoft's page.
    public static bool RunWithWindow(string home) {
      var setup = new EngineSetup(MicrosoftInstaller, Path.Combine(home, "downloads"), () => EngineInstalled(home));
      var done = false;
      using (var form = new Form {
        Text = "Mamluk", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
        StartPosition = FormStartPosition.CenterScreen, ClientSize = new System.Drawing.Size(460, 130),
        BackColor = System.Drawing.ColorTranslator.FromHtml("#10291F")
      })
      using (var cancel = new CancellationTokenSource()) {
        form.FormClosing += (s, a) => cancel.Cancel();
        var words = new Label {
          Dock = DockStyle.Fill, ForeColor = System.Drawing.ColorTranslator.FromHtml("#F4EBDD"),
          Font = new System.Drawing.Font("Palatino Linotype", 11.0f), TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
          Text = "Getting the launcher ready...\r\nInstalling a small Windows component from Microsoft."
        };
        form.Controls.Add(words);
        form.Shown += async (s, a) => {
          // done is captured by this handler and read after Application.Run returns, which happens
          // only once the dialog has closed.
          done = await setup.Install(cancel.Token);
          if (done) { form.Close(); return; }
          words.Text = "A Windows component could not be installed.\r\nClick here to get Microsoft Edge WebView2 from Microsoft,\r\nthen open the launcher again.";
          words.Cursor = Cursors.Hand;
          words.Click += (click, e) => { Process.Start(new ProcessStartInfo(MicrosoftPage) { UseShellExecute = true }); form.Close(); };
        };
        Application.Run(form);
      }
      return done;
    }
  }
}
