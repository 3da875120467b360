/*
 * Sends password sign-in, device-key check and sign-out requests as JSON POSTs to the account app,
 * and fetches the news list. Each sign-in style call goes through Post, which serializes the body,
 * sends it with a 12-second timeout and hands the reply text to Read; News hands its reply to
 * ReadNews. Network errors and timeouts become an Unreachable result or an empty news list, while
 * a cancellation the caller asked for still comes out as an exception.
 */
namespace Mamluk.Launcher {
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Net.Http;
  using System.Text;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Web.Script.Serialization;

  // How one sign-in attempt turned out.
  public sealed class SignInResult {
    public SignInOutcome Outcome;
    /// <summary>
    /// True only for a refusal carrying the code wrong_credentials; any other refusal code, or any
    /// other outcome, gives false.
    /// </summary>
    public bool KeyRefused { get { return this.Outcome == SignInOutcome.Refused && this.Code == "wrong_credentials"; } }
    public string Code = string.Empty;
    public string Message = string.Empty;
    public string Username = string.Empty;
    public string DeviceToken = string.Empty;     // The device's saved key
    public bool AccessAllowed;
    public DateTime? AccessUntil;
  }

  // One news post for players.
  public sealed class NewsPost {
    public string Title;
    public string Summary;
  }

  // Talks to the public API of the account app: signing in (with the
  // password or the device key), signing out, and the news for players.
  public sealed class AccountClient {
    private readonly string site;
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(12);

    public AccountClient(string site) {
      // Adds a trailing slash so paths such as api/launcher/login/ join on directly; a site given
      // with or without the slash yields the same base.
      this.site = site.EndsWith("/") ? site : site + "/";
    }

    public Task<SignInResult> LogIn(string username, string password, CancellationToken cancel) {
      return this.Post("api/launcher/login/", new Dictionary<string, object> {
        { "username", username },
        { "password", password }
      }, cancel);
    }

    public Task<SignInResult> Check(SavedAccount account, CancellationToken cancel) {
      return this.Post("api/launcher/login/", new Dictionary<string, object> {
        { "username", account.Username },
        { "deviceToken", account.DeviceToken }
      }, cancel);
    }

    /// <summary>
    /// Returned as a plain Task, so the parsed reply is dropped, and with no cancellation token
    /// only the 12-second timeout can end it.
    /// </summary>
    public Task LogOut(SavedAccount account) {
      return this.Post("api/launcher/logout/", new Dictionary<string, object> {
        { "username", account.Username },
        { "deviceToken", account.DeviceToken }
      }, CancellationToken.None);
    }

    public async Task<List<NewsPost>> News(CancellationToken cancel) {
      var posts = new List<NewsPost>();
      // The filter lets a caller's cancellation escape, while network errors and the timeout
      // (which HttpClient reports as an OperationCanceledException) leave the list empty.
      try {
        using (var http = new HttpClient { Timeout = RequestTimeout })
        using (var response = await http.GetAsync(this.site + "api/launcher/news/", cancel))
        posts.AddRange(ReadNews(await response.Content.ReadAsStringAsync()));
      } catch (Exception e) when (!cancel.IsCancellationRequested && (e is HttpRequestException || e is OperationCanceledException)) {
        // No network: the launcher simply gets no news.
      }
      return posts;
    }

    public static List<NewsPost> ReadNews(string text) {
      var posts = new List<NewsPost>();
      try {
        // JavaScriptSerializer yields objects as dictionaries and arrays as object arrays, so any
        // other shape (a top-level array, posts that is not an array, an item that is not an
        // object) is skipped rather than failing.
        var read = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
        object list;
        if (read != null && read.TryGetValue("posts", out list)) {
          var items = list as object[];
          if (items != null) foreach (var item in items) {
            var values = item as Dictionary<string, object>;
            if (values != null) posts.Add(new NewsPost { Title = Text(values, "title"), Summary = Text(values, "summary") });
          }
        }
      } catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) {} // JavaScriptSerializer reports bad JSON as ArgumentException, Mono's also as InvalidOperationException
      return posts;
    }

    /// <summary>
    /// The reply body is read whatever the HTTP status is, and Read judges it only by its JSON.
    /// </summary>
    private async Task<SignInResult> Post(string path, Dictionary<string, object> body, CancellationToken cancel) {
      try {
        using (var http = new HttpClient { Timeout = RequestTimeout })
        using (var content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json"))
        using (var response = await http.PostAsync(this.site + path, content, cancel))
        return Read(await response.Content.ReadAsStringAsync());
      } catch (Exception e) when (!cancel.IsCancellationRequested && (e is HttpRequestException || e is OperationCanceledException)) {
        // No network
        return new SignInResult { Outcome = SignInOutcome.Unreachable };
      }
    }

    // Reads the sign-in answer of the account app
    public static SignInResult Read(string text) {
      Dictionary<string, object> read;
      try { read = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>; }
      catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) { read = null; }
      object ok;
      // A reply that is not a JSON object or lacks a boolean ok, for example an HTML error page or
      // "ok": "true" as a string, is treated the same as no network.
      if (read == null || !read.TryGetValue("ok", out ok) || !(ok is bool))
        return new SignInResult { Outcome = SignInOutcome.Unreachable };
      if (!(bool) ok)
        return new SignInResult { Outcome = SignInOutcome.Refused, Code = Text(read, "code"), Message = Text(read, "error") };
      var result = new SignInResult { Outcome = SignInOutcome.SignedIn, Username = Text(read, "username"), DeviceToken = Text(read, "deviceToken"), Message = Text(read, "message") };
      object access;
      if (read.TryGetValue("access", out access) && access is Dictionary<string, object>) {
        var values = (Dictionary<string, object>) access;
        // Only a real JSON true counts; a missing, null or string allowed leaves access denied.
        // The ok variable is reused only as the out slot.
        result.AccessAllowed = values.TryGetValue("allowed", out ok) && ok is bool && (bool) ok;
        DateTime until;
        // RoundtripKind keeps a trailing Z or offset so ToLocalTime converts from UTC; a missing
        // or unparsable until leaves AccessUntil null.
        if (DateTime.TryParse(Text(values, "until"), null, DateTimeStyles.RoundtripKind, out until))
          result.AccessUntil = until.ToLocalTime();
      }
      return result;
    }

    /// <summary>
    /// Missing keys and non-string values such as numbers, null or nested objects all read as an
    /// empty string, never null.
    /// </summary>
    private static string Text(Dictionary<string, object> values, string key) {
      object value;
      return values.TryGetValue(key, out value) && value is string ? (string) value : string.Empty;
    }
  }
}
