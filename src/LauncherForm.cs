/*
 * Hosts a frameless WinForms window whose whole client area is a WebView2 view, showing HTML pages
 * read from the executable's embedded resources under a fixed host name. The page and the form
 * talk only through web messages: the page sends JSON commands that PageSaid turns into model
 * calls or window actions, and whenever the model changes, ShowState posts the model's whole state
 * back. PageLoaded lets other code wait for the page's ready message and is faulted when the view
 * cannot start, in which case a text label replaces the view.
 */
namespace Mamluk.Launcher {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Drawing;
  using System.IO;
  using System.Reflection;
  using System.Runtime.InteropServices;
  using System.Threading.Tasks;
  using System.Web.Script.Serialization;
  using System.Windows.Forms;
  using Microsoft.Web.WebView2.Core;
  using Microsoft.Web.WebView2.WinForms;

  // The launcher's one window: frameless, showing the launcher's pages,
  // which are served from the program's own resources. Where the player's
  // Windows cannot start the renderer, the window explains how to get it.
  public class LauncherForm : Form {
    private const int FrameWidth = 1280;   // The design frame
    private const int FrameHeight = 720;
    private const float MostOfTheScreen = 0.92f;  // Whatever fits, up to this much
    private const string Host = "https://launcher.mamluk/";  // Not a real site; the pages are served from the launcher's own resources
    private static readonly Color Background = ColorTranslator.FromHtml("#081510");

    private readonly LauncherModel model;
    private readonly string site;
    private readonly string home;
    private readonly WebView2 web = new WebView2();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// Set in StartPage and used by ServeFromExe to build responses; null until the view has
    /// started.
    /// </summary>
    private CoreWebView2Environment environment;
    /// <summary>
    /// Set by the page's ready command; until then ShowState sends nothing.
    /// </summary>
    private bool pageReady;
    internal TaskCompletionSource<bool> PageLoaded { get; } = new TaskCompletionSource<bool>();

    public LauncherForm(LauncherModel model, string site, string home) {
      this.model = model; this.site = site.EndsWith("/") ? site : site + "/"; this.home = home;
      this.Text = "Mamluk";
      this.FormBorderStyle = FormBorderStyle.None;
      this.StartPosition = FormStartPosition.CenterScreen;
      this.BackColor = Background;
      using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("mamluk.ico")) this.Icon = new Icon(stream);
      this.web.DefaultBackgroundColor = Background;
      this.web.Dock = DockStyle.Fill;
      this.Controls.Add(this.web);
      // Removed again in OnFormClosing, so the model stops posting state to a window that is going
      // away.
      model.Changed += this.ShowState;
      model.GameStarted += this.Close;
    }

    internal WebView2 View { get { return this.web; } }

    protected override CreateParams CreateParams {
      get {
        var created = base.CreateParams;
        created.ClassStyle |= 0x00020000;   // CS_DROPSHADOW: a shadow around the frameless window
        return created;
      }
    }

    protected override async void OnLoad(EventArgs e) {
      base.OnLoad(e);
      // The scale is the display's DPI over 96, so 144 DPI gives 1.5.
      float scale; using (var graphics = this.CreateGraphics()) scale = graphics.DpiX / 96.0f;
      var area = Screen.FromControl(this).WorkingArea;
      // Example at 96 DPI on a 1366x728 working area: fit is min(1366/1280, 728/720) = 1.011, zoom
      // is 0.92 x 1.011 = 0.930, and the window becomes 1190x669; on a 2560x1400 area the product
      // passes 1, so the size stays 1280x720.
      var fit = Math.Min(area.Width / (FrameWidth * scale), area.Height / (FrameHeight * scale));
      var zoom = (float) Math.Min(1.0, MostOfTheScreen * fit);   // Never larger than the 1280x720 frame
      this.ClientSize = new Size((int) (FrameWidth * scale * zoom), (int) (FrameHeight * scale * zoom));
      this.CenterToScreen();
      this.RoundCorners();
      // A start failure of the kinds listed is shown in the window rather than thrown, and anyone
      // awaiting PageLoaded receives the error.
      try { await this.StartPage(zoom); }
      catch (Exception error) when (error is WebView2RuntimeNotFoundException ||
          error is COMException || error is InvalidOperationException || error is FileNotFoundException || error is DllNotFoundException) {
        this.ShowCannotStart();
        this.PageLoaded.TrySetException(error);
      }
    }

    private async Task StartPage(float zoom) {
      // The loader must be placed before the environment is created; browser data is kept in a
      // webview folder under the launcher's home.
      Bootstrap.UseLoader(this.home);
      this.environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(this.home, "webview"));
      await this.web.EnsureCoreWebView2Async(this.environment);
      this.web.ZoomFactor = zoom;
      var core = this.web.CoreWebView2;
      // Switches off browser features so the view acts as a fixed app screen, with no tools,
      // menus, zoom, saved passwords or autofill.
      var settings = core.Settings;
      settings.AreDevToolsEnabled = false;
      settings.AreDefaultContextMenusEnabled = false;
      settings.AreBrowserAcceleratorKeysEnabled = false;
      settings.IsZoomControlEnabled = false;
      settings.IsPinchZoomEnabled = false;
      settings.IsStatusBarEnabled = false;
      settings.IsBuiltInErrorPageEnabled = false;
      settings.IsPasswordAutosaveEnabled = false;
      settings.IsGeneralAutofillEnabled = false;
      settings.IsSwipeNavigationEnabled = false;
      // The pages are served from the program's own resources
      core.AddWebResourceRequestedFilter(Host + "*", CoreWebView2WebResourceContext.All);
      // Every handler is attached before Navigate at the end, so even the first page is served and
      // checked by them.
      core.WebResourceRequested += this.ServeFromExe;
      // Only the launcher's own pages may be navigated to
      core.NavigationStarting += (s, a) => { a.Cancel = !a.Uri.StartsWith(Host, StringComparison.OrdinalIgnoreCase); };
      core.NewWindowRequested += (s, a) => { a.Handled = true; };   // No pop-up windows, anywhere
      core.PermissionRequested += (s, a) => { a.State = CoreWebView2PermissionState.Deny; };  // No camera, microphone, location, notification
      core.DownloadStarting += (s, a) => { a.Cancel = true; };   // No downloads
      core.WebMessageReceived += this.PageSaid;
      core.Navigate(Host + "index.html");
    }

    // Answers each request with the embedded resource of the same file
    // name, or with 404.
    private void ServeFromExe(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
      // Only the file name is kept, so any folder in the URL is ignored: both css/site.css and
      // site.css look up the resource web.site.css.
      var name = Path.GetFileName(new Uri(e.Request.Uri).AbsolutePath);
      var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("web." + name);
      if (resource == null) { e.Response = this.environment.CreateWebResourceResponse(new MemoryStream(), 404, "Not Found", string.Empty); return; }
      // The resource stream is disposed here, so its bytes go into a separate stream handed to the
      // response, rewound so it is read from the start.
      var copy = new MemoryStream();
      using (resource) resource.CopyTo(copy);
      copy.Position = 0;
      e.Response = this.environment.CreateWebResourceResponse(copy, 200, "OK", Headers(name));
    }

    private static string Headers(string name) {
      // The extension match is exact and case-sensitive, so Page.HTML is sent as
      // application/octet-stream.
      var type = Path.GetExtension(name) == ".html" ? "text/html; charset=utf-8"
        : Path.GetExtension(name) == ".css" ? "text/css"
        : Path.GetExtension(name) == ".js" ? "text/javascript"
        : Path.GetExtension(name) == ".jpg" ? "image/jpeg"
        : Path.GetExtension(name) == ".png" ? "image/png"
        : Path.GetExtension(name) == ".woff2" ? "font/woff2" : "application/octet-stream";
      // The policy allows scripts, styles, images and fonts only from the page's own host and no
      // network requests, so the page gets its data through web messages alone.
      return "Content-Type: " + type + "\r\nContent-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self'; img-src 'self'; font-src 'self'; connect-src 'none'; form-action 'none'; base-uri 'none'";
    }

    // Commands from the pages; unknown ones change nothing.
    private void PageSaid(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
      // A message that is not a JSON object, or has no cmd, is dropped; missing or non-string
      // fields read as empty through Word.
      var said = this.json.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
      object word; if (said == null || !said.TryGetValue("cmd", out word)) return;
      switch (word as string) {
        // pageReady must be set before ShowState, which otherwise sends nothing; the full state
        // sent here also covers any model changes made before the page was ready.
        case "ready": this.pageReady = true; this.ShowState(); this.PageLoaded.TrySetResult(true); break;
        case "login": this.model.PressLogIn(Word(said, "username"), Word(said, "password")); break;
        case "signOut": this.model.PressSignOut(); break;
        case "main": this.model.PressMain(); break;
        case "open": this.OpenLink(Word(said, "link")); break;
        case "minimise": this.WindowState = FormWindowState.Minimized; break;
        case "close": this.Close(); break;
        case "drag":   // The title bar of the page works as a window's title bar
          // Releasing the mouse capture first lets Windows take over the press and move the
          // window.
          ReleaseCapture(); SendMessage(this.Handle, 0xA1, (IntPtr) 2, IntPtr.Zero); break;
      }
    }

    private static string Word(Dictionary<string, object> values, string key) {
      object value; return values.TryGetValue(key, out value) && value is string ? (string) value : string.Empty;
    }

    // Sends the launcher's state to the page once it is ready
    private void ShowState() {
      // The whole state is sent every time, so a send skipped earlier is made good by the next
      // one.
      if (this.pageReady && this.web.CoreWebView2 != null) this.web.CoreWebView2.PostWebMessageAsJson(this.json.Serialize(this.model.State()));
    }

    // Only the player's own browser, and only these pages of the site
    private void OpenLink(string link) {
      string page;
      switch (link) {
        // Example: website opens the site's root, and guide opens the site followed by
        // guide/start/.
        case "website": page = string.Empty; break;
        case "account": page = "account/"; break;
        case "register": page = "register/"; break;
        case "forgot": page = "forgot/"; break;
        case "news": page = "news/"; break;
        case "guide": page = "guide/start/"; break;
        case "items": page = "items/"; break;
        default: return;
      }
      // Opened through the shell in the player's default browser; a failure to start it is
      // ignored.
      try { Process.Start(new ProcessStartInfo(this.site + page) { UseShellExecute = true }); }
      catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException) {}
    }

    private void ShowCannotStart() {
      this.web.Visible = false;
      var words = new Label {
        Dock = DockStyle.Fill, ForeColor = ColorTranslator.FromHtml("#F4EBDD"),
        Font = new Font("Palatino Linotype", 12.0f), TextAlign = ContentAlignment.MiddleCenter,
        Text = "The launcher's window could not start.\r\nInstall Microsoft Edge WebView2 from Microsoft, then open the launcher again.\r\n\r\nClick anywhere to close."
      };
      words.Click += (s, a) => this.Close();
      this.Controls.Add(words);
    }

    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    private void RoundCorners() {
      var round = 2;   // DWMWCP_ROUND, Windows 11's own rounded corners
      // Only a missing DLL is caught; the call's return value is not checked.
      try { DwmSetWindowAttribute(this.Handle, 33, ref round, 4); } catch (DllNotFoundException) {}
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
      this.model.Changed -= this.ShowState;
      // Runs however the window closes, including the page's close command and the model's
      // GameStarted event.
      this.model.Stop();
      base.OnFormClosing(e);
    }
  }
}
