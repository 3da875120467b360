// A stand-in for the game's website: the parts of it that the launcher calls, served on 127.0.0.1
// at the port it is given, from a folder of its own data (data/ beside it, or the folder named):
//   version.txt     the version and commit of the game it publishes
//   accounts.txt    the accounts, one a line: username, password, and "until <time>" or "refused <reason>"
//   news.txt        the news, one post a line: title and summary
//   devices.txt     the device keys it has issued (written by the site)
//   MamlukLauncher.exe, when present, the launcher it offers
// The game archive is made from the game stand-in's Mamluk.exe beside this program.
//   mono Site.exe 8080 [data folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class Program {
  static string data;
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

  static void Main(string[] args) {
    data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
    var listener = new HttpListener();
    listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
    listener.Start();
    Console.WriteLine("The site stand-in is listening on http://127.0.0.1:" + args[0] + "/ with " + data);
    while (true) {
      var context = listener.GetContext();
      try { Answer(context); } catch (Exception e) { Console.WriteLine(e); context.Response.StatusCode = 500; }
      context.Response.Close();
    }
  }

  static void Answer(HttpListenerContext context) {
    string path = context.Request.Url.AbsolutePath, body = new StreamReader(context.Request.InputStream).ReadToEnd();
    Console.WriteLine(context.Request.HttpMethod + " " + path);
    string launcher = Path.Combine(data, "MamlukLauncher.exe");
    if (path == "/game/manifest.txt") Send(context, Encoding.UTF8.GetBytes(Manifest()));
    else if (path == "/game/" + ArchiveName()) Send(context, Archive());
    else if (path == "/game/MamlukLauncher.exe" && File.Exists(launcher)) Send(context, File.ReadAllBytes(launcher));
    else if (path == "/api/launcher/login/") SendJson(context, LogIn(Json.Deserialize<Dictionary<string, string>>(body)));
    else if (path == "/api/launcher/logout/") SendJson(context, LogOut(Json.Deserialize<Dictionary<string, string>>(body)));
    else if (path == "/api/launcher/news/") SendJson(context, new Dictionary<string, object> {
      ["posts"] = Lines("news.txt").Select(line => new Dictionary<string, string> { ["title"] = line[0], ["summary"] = line[1] }).ToList() });
    else context.Response.StatusCode = 404;
  }

  // -- The game and the launcher it publishes ---------------------------------------------------

  static Dictionary<string, string> Release() {
    return File.ReadAllLines(Path.Combine(data, "version.txt")).Where(line => line.Contains("="))
      .ToDictionary(line => line.Substring(0, line.IndexOf('=')).Trim(), line => line.Substring(line.IndexOf('=') + 1).Trim());
  }

  static string ArchiveName() {
    var release = Release();
    return "Mamluk-" + release["version"] + "-" + release["commit"].Substring(0, 7) + ".zip";
  }

  // The same bytes each time for the same release, so the manifest's hash holds for the download.
  static byte[] Archive() {
    var release = Release();
    string game = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mamluk.exe");
    using (var bytes = new MemoryStream()) {
      using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create)) {
        var exe = zip.CreateEntry("Mamluk.exe");
        exe.LastWriteTime = File.GetLastWriteTime(game);
        using (var to = exe.Open()) to.Write(File.ReadAllBytes(game), 0, (int) new FileInfo(game).Length);
        var version = zip.CreateEntry("version.txt");
        version.LastWriteTime = File.GetLastWriteTime(Path.Combine(data, "version.txt"));
        using (var to = new StreamWriter(version.Open())) to.Write("version=" + release["version"] + "\ncommit=" + release["commit"] + "\n");
      }
      return bytes.ToArray();
    }
  }

  static string Manifest() {
    var release = Release();
    byte[] archive = Archive();
    string manifest = "version=" + release["version"] + "\ncommit=" + release["commit"] + "\nfile=game/" + ArchiveName()
      + "\nsha256=" + Sha256(archive) + "\nsize=" + archive.Length + "\n";
    string launcher = Path.Combine(data, "MamlukLauncher.exe");
    if (File.Exists(launcher))
      manifest += "launcher_version=" + AssemblyName.GetAssemblyName(launcher).Version + "\nlauncher_sha256=" + Sha256(File.ReadAllBytes(launcher)) + "\n";
    return manifest;
  }

  static string Sha256(byte[] bytes) {
    using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
  }

  // -- Accounts ---------------------------------------------------------------------------------

  static Dictionary<string, object> LogIn(Dictionary<string, string> asked) {
    string username = Field(asked, "username"), password = Field(asked, "password"), key = Field(asked, "deviceToken");
    var account = Lines("accounts.txt").FirstOrDefault(line => line[0] == username);
    if (account != null && password.Length > 0 && password == account[1]) {
      var random = new byte[32];
      using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
      key = BitConverter.ToString(random).Replace("-", string.Empty).ToLowerInvariant();
      File.AppendAllText(Path.Combine(data, "devices.txt"), key + "\t" + username + "\n");
    } else if (account == null || password.Length > 0 || !Lines("devices.txt").Any(line => line[0] == key && line[1] == username)) {
      return new Dictionary<string, object> { ["ok"] = false, ["code"] = "wrong_credentials",
        ["error"] = password.Length > 0 ? "The username or password is wrong." : "This device's key is no longer valid. Log in again." };
    }
    string[] access = account[2].Split(new[] { ' ' }, 2);
    DateTime until = access[0] == "until" ? DateTime.Parse(access[1], null, System.Globalization.DateTimeStyles.AdjustToUniversal) : DateTime.MinValue;
    bool allowed = until > DateTime.UtcNow;
    return new Dictionary<string, object> {
      ["ok"] = true, ["username"] = username, ["deviceToken"] = key,
      ["message"] = allowed ? "Welcome back, " + username + "." : access[0] == "refused" ? access[1] : "Access to this account has ended.",
      ["access"] = new Dictionary<string, object> { ["allowed"] = allowed, ["until"] = allowed ? until.ToString("yyyy-MM-ddTHH:mm:ssZ") : string.Empty }
    };
  }

  static Dictionary<string, object> LogOut(Dictionary<string, string> asked) {
    string file = Path.Combine(data, "devices.txt"), key = Field(asked, "deviceToken");
    if (File.Exists(file)) File.WriteAllLines(file, File.ReadAllLines(file).Where(line => line.Split('\t')[0] != key));
    return new Dictionary<string, object> { ["ok"] = true };
  }

  // -- The data files ---------------------------------------------------------------------------

  static string Field(Dictionary<string, string> values, string key) {
    string value;
    return values != null && values.TryGetValue(key, out value) && value != null ? value : string.Empty;
  }

  // The lines of a tab-separated file of the data folder, less empty lines and # comments.
  static List<string[]> Lines(string file) {
    string path = Path.Combine(data, file);
    return !File.Exists(path) ? new List<string[]>()
      : File.ReadAllLines(path).Where(line => line.Trim().Length > 0 && !line.StartsWith("#")).Select(line => line.Split('\t')).ToList();
  }

  static void Send(HttpListenerContext context, byte[] bytes) {
    context.Response.ContentLength64 = bytes.Length;
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
  }

  static void SendJson(HttpListenerContext context, object value) {
    context.Response.ContentType = "application/json; charset=utf-8";
    Send(context, Encoding.UTF8.GetBytes(Json.Serialize(value)));
  }
}
