/*
 * Runs the launcher's jobs end to end. Each test gets a fresh temporary home for the launcher and
 * a temporary copy of the site's data, starts Site.exe on a loopback port when it needs the site,
 * and drives a LauncherModel built over that home and address. The site reads version.txt,
 * accounts.txt, news.txt and devices.txt again on each request, so a test that rewrites or deletes
 * them changes the very next answer. Dispose stops any site process still running and deletes both
 * folders, so nothing carries over to the next test.
 */
namespace Mamluk.Launcher.Tests {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Net.Sockets;
  using System.Threading;
  using System.Threading.Tasks;
  using Xunit;

  // Each launcher job through LauncherModel joined as Program.Run joins it, against the site
  // stand-in on 127.0.0.1 with a copy of its data.
  public class JobTests : IDisposable {
    /// <summary>
    /// The test output folder, from which the tests take Site.exe, Mamluk.exe, MamlukLauncher.exe
    /// and the data folder.
    /// </summary>
    private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Each instance gets a new Guid for its home and data folders, so no two tests share a folder.
    /// </summary>
    private readonly string home = Path.Combine(Path.GetTempPath(), "mamluk-home-" + Guid.NewGuid().ToString("N"));
    private readonly string data = Path.Combine(Path.GetTempPath(), "mamluk-site-" + Guid.NewGuid().ToString("N"));
    private readonly int port;
    private readonly string site;
    private Process server;

    public JobTests() {
      Directory.CreateDirectory(this.data);
      // The data is copied for each test because several tests rewrite or delete files in it.
      foreach (var file in Directory.GetFiles(Path.Combine(Here, "data"))) File.Copy(file, Path.Combine(this.data, Path.GetFileName(file)));
      // Port 0 lets the system pick a free port. The listener is stopped at once so that the site
      // can bind that port.
      var free = new TcpListener(System.Net.IPAddress.Loopback, 0);
      free.Start(); this.port = ((System.Net.IPEndPoint) free.LocalEndpoint).Port; free.Stop();
      this.site = "http://127.0.0.1:" + this.port + "/";
    }

    public void Dispose() {
      this.StopSite();
      foreach (var folder in new[] { this.home, this.data }) try { Directory.Delete(folder, true); } catch (IOException) {} catch (UnauthorizedAccessException) {}
    }

    internal void StartSite() {
      // The data path is quoted in case the temporary path has spaces. Output is redirected and
      // drained by BeginOutputReadLine, so the site's request log never fills the pipe and blocks
      // it.
      this.server = Process.Start(new ProcessStartInfo(Path.Combine(Here, "Site.exe"), this.port + " \"" + this.data + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
      this.server.BeginOutputReadLine();
      // Polls until a connection succeeds, sleeping 100 ms after each refusal. At tries 100 the
      // exception filter is false and the SocketException escapes, so a site that has not opened
      // within about 10 seconds fails the test.
      for (var tries = 0; ; tries++) {
        try { using (new TcpClient("127.0.0.1", this.port)) return; }
        catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
      }
    }

    internal void StopSite() {
      // The null check lets Dispose run after a test has already stopped the site. Clearing the
      // field lets StartSite start it again later.
      if (this.server == null) return;
      this.server.Kill(); this.server.WaitForExit(); this.server = null;
    }

    /// <summary>
    /// The factory receives the Updater so that a test can build the launcher job from its Site
    /// address. With no factory the model gets null for that job.
    /// </summary>
    internal LauncherModel Model(Func<Updater, Func<Dictionary<string, string>, CancellationToken, Task>> updateLauncher = null) {
      var updater = new Updater(this.site, this.home);
      return new LauncherModel(updater, new AccountClient(this.site), new AccountStore(this.home), updateLauncher?.Invoke(updater));
    }

    // Signed in with the password, as the login form does once the saved account is checked.
    internal async Task<LauncherModel> SignedIn(string username, string password) {
      var model = this.Model();
      // The saved account is checked before the password is sent, which is the order the login
      // form keeps.
      await model.CheckAccount();
      await model.PressLogIn(username, password);
      return model;
    }

    // Started on the windows' thread, as Program.Run starts it, so that its work reports in order.
    internal static LauncherModel Start(LauncherModel model) {
      WindowTests.WindowThread.Invoke((Action) model.Start);
      return model;
    }

    /// <summary>
    /// Throws InvalidCastException if that part of the state is not a dictionary.
    /// </summary>
    internal static Dictionary<string, object> Part(LauncherModel model, string part) { return (Dictionary<string, object>) model.State()[part]; }

    /// <summary>
    /// For "0.4.4" this writes commit=0440aa11bb22, so the site names its archive
    /// Mamluk-0.4.4-0440aa1.zip from the first seven characters of the commit, and both fields
    /// differ from the copied release.
    /// </summary>
    internal void Publish(string version) { File.WriteAllText(Path.Combine(this.data, "version.txt"), "version=" + version + "\ncommit=" + version.Replace(".", string.Empty) + "0aa11bb22\n"); }

    [Fact]
    public async Task AFreshHomeInstallsTheGameThenUpdatesIt() {
      this.StartSite();
      var model = this.Model();
      Start(model);
      // The site's copied data publishes 0.4.3, which the first install reaches.
      await model.Installing;
      Assert.Equal("Mamluk 0.4.3 is ready", Part(model, "game")["title"]);

      this.Publish("0.4.4");
      // A new model over the same home finds 0.4.3 installed against 0.4.4 published, so it
      // installs the update.
      model = this.Model();
      Start(model);
      await model.Installing;
      Assert.Equal("Mamluk 0.4.4 is ready", Part(model, "game")["title"]);
      // version.txt is unpacked from the archive, which the site writes from its version.txt, so
      // this shows the new archive was unpacked.
      Assert.Contains("version=0.4.4", File.ReadAllText(Path.Combine(this.home, "game", "version.txt")));
    }

    // Keeps each report as it is made. The window's Progress<T> posts them instead, and the model
    // drops any that arrive after a small install has already ended.
    private class Recorder : IProgress<InstallProgress> {
      internal readonly List<InstallProgress> Reports = new List<InstallProgress>();
      /// <summary>
      /// The lock keeps each Add whole should reports arrive from more than one thread.
      /// </summary>
      public void Report(InstallProgress value) { lock (this.Reports) this.Reports.Add(value); }
    }

    [Fact]
    public async Task AnInstallReportsTheDownloadTheCheckAndTheUnpackUpToTheirTotals() {
      this.StartSite();
      var updater = new Updater(this.site, this.home);
      var wanted = await updater.FetchManifest(CancellationToken.None);
      var progress = new Recorder();
      await updater.Install(wanted, progress, CancellationToken.None);
      // Distinct keeps first appearances in order, so this requires exactly these three phases and
      // that they first appear in this order.
      Assert.Equal(new[] { Phase.Downloading, Phase.Checking, Phase.Unpacking }, progress.Reports.Select(report => report.Phase).Distinct().ToArray());
      var downloaded = progress.Reports.Last(report => report.Phase == Phase.Downloading);
      // The last download report must reach the manifest's size, which the site sets to the
      // archive's byte count.
      Assert.Equal(long.Parse(wanted["size"]), downloaded.Done);
      Assert.Equal(downloaded.Total, downloaded.Done);
      Assert.Equal(progress.Reports.Last().Total, progress.Reports.Last().Done);
    }

    [Fact]
    public async Task ADamagedDownloadIsDeletedAndNothingIsInstalled() {
      this.StartSite();
      var updater = new Updater(this.site, this.home);
      var wanted = await updater.FetchManifest(CancellationToken.None);
      wanted["sha256"] = new string('0', 64);
      await Assert.ThrowsAsync<InvalidDataException>(() => updater.Install(wanted, new Progress<InstallProgress>(), CancellationToken.None));
      // GetFiles throws if downloads is missing, so this requires that the folder remains while
      // the damaged file is gone.
      Assert.Empty(Directory.GetFiles(Path.Combine(this.home, "downloads")));
      Assert.Null(updater.Installed());
    }

    [Fact]
    public async Task WithTheSiteDownAMissingGameIsTriedAgainAndAnInstalledOneStillPlays() {
      // The site is not started yet, so nothing listens on the port and the first install cannot
      // reach it.
      var model = this.Model();
      Start(model);
      await model.Installing;
      Assert.Equal("The game server cannot be reached", Part(model, "game")["title"]);
      Assert.Equal("TRY AGAIN", model.MainLabel);
      this.StartSite();
      // After a failed install the main button reads TRY AGAIN, and pressing it on the window
      // thread starts a new install, which Installing then refers to.
      WindowTests.WindowThread.Invoke((Action) model.PressMain);
      await model.Installing;
      Assert.Equal("Mamluk 0.4.3 is ready", Part(model, "game")["title"]);

      this.StopSite();
      // A saved account makes the check run with a key while the site is down, so that the
      // installed game can still be offered.
      new AccountStore(this.home).Save(new SavedAccount("amira", "a saved key"));
      model = this.Model();
      Start(model);
      await Task.WhenAll(model.Installing, model.CheckingAccount);
      Assert.Equal("Mamluk 0.4.3 is installed. You may not be able to enter.", Part(model, "game")["detail"]);
      Assert.True(model.CanPlay);
    }

    [Fact]
    public async Task TheLauncherReplacesItselfWithANewerOneAndTheOldGoesAtTheNextStart() {
      // With the launcher in its data folder the site adds launcher_version and launcher_sha256 to
      // the manifest.
      File.Copy(Path.Combine(Here, "MamlukLauncher.exe"), Path.Combine(this.data, "MamlukLauncher.exe"));
      Directory.CreateDirectory(this.home);
      var exe = Path.Combine(this.home, "MamlukLauncher.exe");
      File.Copy(Path.Combine(Here, "Mamluk.exe"), exe);   // any exe that is not the one on offer
      this.StartSite();
      // The running version is given as 0.9, so the offered launcher is compared against that and
      // not against the test's own assembly.
      var model = this.Model(updater => (wanted, cancel) => Updater.UpdateLauncher(updater.Site, wanted, exe, new Version(0, 9), cancel));
      Start(model);
      await model.Installing;
      await model.UpdatingLauncher;
      Assert.Equal(File.ReadAllBytes(Path.Combine(Here, "MamlukLauncher.exe")), File.ReadAllBytes(exe));
      // The replaced file is kept beside the new one as exe + ".old" until RemoveOldLauncher
      // deletes it.
      Assert.Equal(File.ReadAllBytes(Path.Combine(Here, "Mamluk.exe")), File.ReadAllBytes(exe + ".old"));
      Updater.RemoveOldLauncher(exe);
      Assert.False(File.Exists(exe + ".old"));
    }

    [Fact]
    public async Task LogInAsksForBothFieldsShowsTheSitesErrorAndSavesTheKey() {
      this.StartSite();
      var model = this.Model();
      await model.CheckAccount();
      // A username of only a space counts as empty, and the model answers that itself.
      await model.PressLogIn(" ", "sands-of-cairo");
      Assert.Equal("Enter your username and password.", model.LoginProblem);
      await model.PressLogIn("amira", "wrong");
      // The site's error text is shown as the site sent it.
      Assert.Equal("The username or password is wrong.", model.LoginProblem);
      await model.PressLogIn("amira", "sands-of-cairo");
      Assert.Equal("amira", model.SignedInAs);
      Assert.StartsWith("You can enter until ", model.AccountNote);
      Assert.Equal("amira", new AccountStore(this.home).Load().Username);
    }

    [Fact]
    public async Task ASavedKeyIsCheckedAtTheNextStartAndARefusedAccessCanBeCheckedAgain() {
      this.StartSite();
      await this.SignedIn("amira", "sands-of-cairo");
      var next = this.Model();
      await next.CheckAccount();
      Assert.Equal("amira", next.SignedInAs);

      File.Delete(Path.Combine(this.data, "devices.txt"));   // the site no longer knows the key
      next = this.Model();
      await next.CheckAccount();
      Assert.True(next.LoginShowing);
      // With the key gone from devices.txt, the site's empty-password branch answers
      // wrong_credentials with this text. The model then shows the form and deletes the saved
      // account.
      Assert.Equal("This device's key is no longer valid. Log in again.", next.LoginProblem);
      Assert.Null(new AccountStore(this.home).Load());

      await next.PressLogIn("baybars", "river-nile");
      // The copied accounts.txt refuses baybars, and the site passes the reason after "refused"
      // through as the message.
      Assert.Equal("World 1 is closed to this account until the next season.", next.AccountNote);
      Assert.True((bool) Part(next, "account")["noteIsReason"]);
      Assert.Equal("CHECK AGAIN", next.MainLabel);
      // Replaces the whole accounts file. The site reads it again on the next request, so CHECK
      // AGAIN now gets access until 2099.
      File.WriteAllText(Path.Combine(this.data, "accounts.txt"), "baybars\triver-nile\tuntil 2099-01-01T00:00:00Z\n");
      next.PressMain();
      await next.CheckingAccount;
      Assert.Equal("PLAY", next.MainLabel);
      Assert.StartsWith("You can enter until ", next.AccountNote);
    }

    [Fact]
    public async Task SignOutForgetsTheKeyHereAndOnTheSite() {
      this.StartSite();
      var model = await this.SignedIn("amira", "sands-of-cairo");
      var key = new AccountStore(this.home).Load().DeviceToken;
      model.PressSignOut();
      Assert.True(model.LoginShowing);
      Assert.Null(new AccountStore(this.home).Load());
      var refused = false;
      // The site forgets the key shortly after sign-out, so the old key is tried up to 100 times,
      // 100 ms apart. The site's LogOut removes the key's lines, and a check with a key it no
      // longer lists gets wrong_credentials, which reads as KeyRefused.
      for (var tries = 0; tries < 100 && !refused; tries++, Thread.Sleep(100))
        refused = (await new AccountClient(this.site).Check(new SavedAccount("amira", key), CancellationToken.None)).KeyRefused;
      Assert.True(refused);
    }

    [Fact]
    public async Task TheNewsPostsAreShown() {
      this.StartSite();
      var model = this.Model();
      Start(model);
      await model.FetchingNews;
      // The model keeps the news as a list of dictionaries, one for each post in the site's
      // news.txt.
      var news = (List<Dictionary<string, object>>) model.State()["news"];
      Assert.Equal(2, news.Count);
      Assert.Equal("Season two opens", news[0]["title"]);
      Assert.Equal("The river cities are open to every account.", news[0]["summary"]);
    }

    [Fact]
    public async Task PlayStartsTheGameWithTheAccountAndTheKey() {
      this.StartSite();
      var model = this.Model();
      Start(model);
      await model.Installing;
      // Signs in by password without CheckAccount. The install has already ended, so PLAY can
      // start the game.
      await model.PressLogIn("amira", "sands-of-cairo");
      var started = false;
      model.GameStarted += () => started = true;
      model.PressMain();
      // GameStarted is raised before PressMain returns, since it is checked at once.
      Assert.True(started);
      var said = Path.Combine(this.home, "game", "started.txt");
      // The game writes started.txt beside itself after it starts, so the test waits up to about
      // 10 seconds for a file that is not empty.
      for (var tries = 0; tries < 100 && (!File.Exists(said) || new FileInfo(said).Length == 0); tries++) Thread.Sleep(100);
      var lines = File.ReadAllLines(said);
      Assert.Equal("MAMLUK_ACCOUNT=amira", lines[0]);
      Assert.Equal("MAMLUK_DEVICE_TOKEN=" + new AccountStore(this.home).Load().DeviceToken, lines[1]);
      Assert.StartsWith("MAMLUK_LAUNCHER=", lines[2]);
      // The game's working directory is the installed game folder under the launcher's home.
      Assert.Equal("folder=" + Path.Combine(this.home, "game"), lines[3]);
    }
  }
}
