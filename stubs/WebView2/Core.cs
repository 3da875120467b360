// A stand-in for the WebView2 renderer (Edge's runtime, native COM, Windows only), with only the
// members that the launcher calls. It shows no page: it takes the page's part on the console. Each
// line typed on standard input reaches the launcher as a web message, and each message the launcher
// posts, and each page file it serves, is written to standard output.
namespace Microsoft.Web.WebView2.Core {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Threading.Tasks;

  public enum CoreWebView2WebResourceContext { All }

  public enum CoreWebView2PermissionState { Default, Allow, Deny }

  public class WebView2RuntimeNotFoundException : Exception {
    public WebView2RuntimeNotFoundException(string message) : base(message) {}
  }

  public class CoreWebView2Environment {
    private static string loaderFolder;

    public static void SetLoaderDllFolderPath(string folderPath) { loaderFolder = folderPath; }

    // The loader must have been written to its folder first, as with the real runtime.
    public static string GetAvailableBrowserVersionString(string browserExecutableFolder, object options) {
      if (loaderFolder == null || !File.Exists(Path.Combine(loaderFolder, "WebView2Loader.dll"))) throw new DllNotFoundException("WebView2Loader.dll");
      // The real call returns the version of the installed Edge runtime, while this stub returns
      // its own assembly's version.
      return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
    }

    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
      GetAvailableBrowserVersionString(browserExecutableFolder, null);
      Directory.CreateDirectory(userDataFolder);
      return Task.FromResult(new CoreWebView2Environment());
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
      return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
    }
  }

  public class CoreWebView2WebResourceResponse {
    internal Stream Content;
    internal int StatusCode;
    internal string ReasonPhrase;
    internal string Headers;
  }

  public class CoreWebView2WebResourceRequest {
    public string Uri { get; internal set; }
  }

  public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
    public CoreWebView2WebResourceRequest Request { get; internal set; }
    public CoreWebView2WebResourceResponse Response { get; set; }
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    public bool Handled { get; set; }
  }

  public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
    public CoreWebView2PermissionState State { get; set; }
  }

  public class CoreWebView2DownloadStartingEventArgs : EventArgs {
    public bool Cancel { get; set; }
  }

  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    public string WebMessageAsJson { get; internal set; }
  }

  /// <summary>
  /// In this stub these values are only stored and nothing reads them, whereas the real runtime
  /// applies them to the page.
  /// </summary>
  public class CoreWebView2Settings {
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsPinchZoomEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsBuiltInErrorPageEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsSwipeNavigationEnabled { get; set; } = true;
  }

  public class CoreWebView2 {
    private readonly List<string> filters = new List<string>();
    private readonly Action<string> show;

    internal CoreWebView2(Action<string> show) { this.show = show; }

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning disable 67   // No page here opens windows, asks for permissions or downloads.
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore 67

    // A filter ending in * matches every address that starts with the rest of it.
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { this.filters.Add(uri); }

    /// <summary>
    /// This stub raises NavigationStarting and then WebResourceRequested at once, and only for the
    /// address navigated to. The real control navigates asynchronously, raises WebResourceRequested
    /// for each resource the page loads that matches a filter, and shows the page.
    /// </summary>
    public void Navigate(string uri) {
      var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
      this.NavigationStarting?.Invoke(this, starting);
      if (starting.Cancel || !this.filters.Exists(f => f.EndsWith("*") ? uri.StartsWith(f.TrimEnd('*'), StringComparison.OrdinalIgnoreCase) : f == uri)) return;
      var requested = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
      this.WebResourceRequested?.Invoke(this, requested);
      var response = requested.Response;
      if (response != null) Console.WriteLine("served " + uri + ": " + response.StatusCode + " " + response.ReasonPhrase + ", " + response.Content.Length + " bytes; " + response.Headers.Replace("\r\n", "; "));
    }

    public void PostWebMessageAsJson(string webMessageAsJson) {
      Console.WriteLine(webMessageAsJson);
      this.show(webMessageAsJson);
    }

    internal void Receive(string webMessageAsJson) {
      this.WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = webMessageAsJson });
    }
  }
}
