namespace Mamluk.Launcher {
  using System;
  using System.IO;
  using System.Reflection;
  using System.Runtime.InteropServices;
  using Microsoft.Web.WebView2.Core;

  // The libraries the launcher needs travel inside its own file as
  // resources: managed ones are loaded straight from memory, and the
  // WebView2 loader for this process's architecture is written beside the
  // player's data the first time it is needed.
  public static class Bootstrap {
    private static bool loaderSet;

    // Call once, before anything from the library is reached
    public static void HookLibraries() {
      // Runs only for assemblies normal probing could not find. Only the simple name is used, so
      // version and culture are ignored. Returning null lets the load fail as usual.
      AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => {
        var name = new AssemblyName(args.Name).Name;
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("lib." + name + ".dll")) {
          if (stream == null) return null;
          var bytes = new byte[stream.Length];
          stream.Read(bytes, 0, bytes.Length);
          return Assembly.Load(bytes);
        }
      };
    }

    // Written only when missing or of a different size, so a normal start
    // does no extra write.
    public static void UseLoader(string home) {
      // loaderSet is set only after SetLoaderDllFolderPath returns, so a failed attempt is tried
      // again on the next call. The folder must be set before the first WebView2 environment is
      // created.
      if (loaderSet) return;
      var architecture = RuntimeArchitecture();
      var folder = Path.Combine(home, "engine", architecture);
      var file = Path.Combine(folder, "WebView2Loader.dll");
      using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("native." + architecture + ".WebView2Loader.dll")) {
        // Only the length is compared, so a different file of the same size is kept.
        if (!File.Exists(file) || new FileInfo(file).Length != source.Length) {
          Directory.CreateDirectory(folder);
          using (var output = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None)) source.CopyTo(output);
        }
      }
      CoreWebView2Environment.SetLoaderDllFolderPath(folder);
      loaderSet = true;
    }

    private static string RuntimeArchitecture() {
      var runtime = RuntimeInformation.ProcessArchitecture;
      // Any architecture other than x86 and Arm64 falls back to the x64 loader.
      return runtime == Architecture.X86 ? "x86" : runtime == Architecture.Arm64 ? "arm64" : "x64";
    }
  }
}
