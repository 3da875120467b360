// The WebView2 stand-in's window control (see Core.cs): it draws the last message posted to the
// page as its text, and passes each line of standard input to the launcher as a web message.
namespace Microsoft.Web.WebView2.WinForms {
  using System;
  using System.Drawing;
  using System.IO;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Windows.Forms;
  using Microsoft.Web.WebView2.Core;

  public class WebView2 : Control {
    public Color DefaultBackgroundColor { get { return this.BackColor; } set { this.BackColor = value; } }
    public double ZoomFactor { get; set; } = 1.0;
    public CoreWebView2 CoreWebView2 { get; private set; }

    public WebView2() { this.ForeColor = Color.FromArgb(0xF4, 0xEB, 0xDD); }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      if (this.CoreWebView2 != null) return Task.CompletedTask;
      this.CoreWebView2 = new CoreWebView2(json => { this.Text = json; this.Invalidate(); });
      var input = Console.In;
      var core = this.CoreWebView2;
      // Read on a thread of its own; each message is raised on the window's thread, as the page's are.
      new Thread(() => {
        string line;
        try {
          while ((line = input.ReadLine()) != null) {
            var said = line;
            if (said.Trim().Length > 0) this.BeginInvoke((Action) (() => core.Receive(said)));
          }
        } catch (Exception e) when (e is InvalidOperationException || e is ObjectDisposedException || e is IOException) {}   // The window has closed
      }) { IsBackground = true, Name = "WebView2 stand-in input" }.Start();
      return Task.CompletedTask;
    }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      TextRenderer.DrawText(e.Graphics, this.Text, this.Font, this.ClientRectangle, this.ForeColor, TextFormatFlags.WordBreak);
    }
  }
}
