/*
 * Checks the rules of Updater, AccountClient and AccountStore one at a time, without starting the
 * site: the update decision, the archive checks, the launcher version comparison, reading sign-in
 * and news answers, and reading back the saved account. Each instance works in its own temporary
 * home, which Dispose deletes. A test that needs a site address gives loopback port 1, which no
 * test here serves.
 */
namespace Mamluk.Launcher.Tests {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.IO.Compression;
  using System.Linq;
  using System.Security.Cryptography;
  using System.Threading;
  using System.Threading.Tasks;
  using Xunit;

  // The rules the jobs rest on, each with its own branches and error paths.
  public class RuleTests : IDisposable {
    private readonly string home = Path.Combine(Path.GetTempPath(), "mamluk-rules-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { try { Directory.Delete(this.home, true); } catch (IOException) {} }

    /// <summary>
    /// Turns space-separated key=value pairs into a dictionary and keeps null as null.
    /// "version=0.4.3 commit=abc" gives version → 0.4.3 and commit → abc, so values may hold
    /// neither spaces nor '='.
    /// </summary>
    private static Dictionary<string, string> Lines(string text) {
      return text == null ? null : text.Split(' ').ToDictionary(pair => pair.Split('=')[0], pair => pair.Split('=')[1]);
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("version=0.4.3 commit=abc", false)]
    [InlineData("version=0.4.3 commit=abd", true)]
    [InlineData("version=0.4.2 commit=abc", true)]
    [InlineData("commit=abc", true)]
    public void NeedsUpdateUnlessVersionAndCommitBothMatch(string installed, bool needs) {
      // No install (null), a different commit, an older version or a missing version each need an
      // update. Only a matching version and commit do not.
      Assert.Equal(needs, Updater.NeedsUpdate(Lines(installed), Lines("version=0.4.3 commit=abc")));
    }

    // An archive already in downloads whose hash matches is unpacked without asking the site.
    [Theory]
    [InlineData("Mamluk.exe", "../outside.txt")]
    [InlineData("readme.txt", "version.txt")]
    public async Task AnArchiveIsRefusedWhenAnEntryLeavesTheGameFolderOrItHasNoGame(string first, string second) {
      var downloads = Path.Combine(this.home, "downloads");
      Directory.CreateDirectory(downloads);
      // The archive is placed in downloads under the name the manifest's file field points to, so
      // the install takes it from there.
      var archive = Path.Combine(downloads, "Mamluk-0.4.3-abc.zip");
      using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        foreach (var name in new[] { first, second }) using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("version=0.4.3\ncommit=abc\n");
      string hash;
      using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(archive))).Replace("-", string.Empty);
      var updater = new Updater("http://127.0.0.1:1/", this.home);
      var wanted = Lines("version=0.4.3 commit=abc file=game/Mamluk-0.4.3-abc.zip sha256=" + hash);
      await Assert.ThrowsAsync<InvalidDataException>(() => updater.Install(wanted, new Progress<InstallProgress>(), CancellationToken.None));
      // Unpacked from home/game, "../outside.txt" would land at home/outside.txt, so its absence
      // shows the entry was not written.
      Assert.False(File.Exists(Path.Combine(this.home, "outside.txt")));
      Assert.False(Directory.Exists(Path.Combine(this.home, "game")));
    }

    [Theory]
    [InlineData("1.0", "1.0.0.0")]
    [InlineData("not a version", "1.0.0.0")]
    public async Task TheLauncherIsNotReplacedByAnOlderOrEqualVersion(string offered, string running) {
      var wanted = new Dictionary<string, string> { ["launcher_version"] = offered, ["launcher_sha256"] = "00" };
      var exe = Path.Combine(this.home, "MamlukLauncher.exe");
      // Version.Parse("1.0") leaves build and revision undefined, and an undefined part compares
      // below 0, so 1.0 counts as older than 1.0.0.0. "not a version" does not parse. Either way
      // no download is started.
      Assert.False(await Updater.UpdateLauncher("http://127.0.0.1:1/", wanted, exe, Version.Parse(running), CancellationToken.None));
      Assert.False(File.Exists(exe + ".old"));
    }

    [Theory]
    [InlineData("{\"ok\":false, \"errors\": [ {\"code\"", SignInOutcome.Unreachable, false)]
    [InlineData("{\"ok\":\"yes\"}", SignInOutcome.Unreachable, false)]
    [InlineData("{\"ok\":false,\"code\":\"wrong_credentials\",\"error\":\"Wrong.\"}", SignInOutcome.Refused, true)]
    [InlineData("{\"ok\":false,\"code\":\"too_many_tries\",\"error\":\"Wait.\"}", SignInOutcome.Refused, false)]
    public void ASignInAnswerThatIsNotAnAcceptanceIsRefusedOnlyWithOkFalse(string answer, SignInOutcome outcome, bool keyRefused) {
      var read = AccountClient.Read(answer);
      Assert.Equal(outcome, read.Outcome);
      Assert.Equal(keyRefused, read.KeyRefused);
    }

    [Fact]
    public void AnAcceptedSignInAllowsAccessOnlyForTheValueTrueAndReadsItsTimeAsUtc() {
      var read = AccountClient.Read("{\"ok\":true,\"username\":\"amira\",\"deviceToken\":\"k\",\"access\":{\"allowed\":true,\"until\":\"2030-06-30T18:00:00Z\"}}");
      Assert.Equal(SignInOutcome.SignedIn, read.Outcome);
      Assert.True(read.AccessAllowed);
      // ToUniversalTime leaves a UTC value as it is and converts a local one, so either Kind must
      // come to 18:00 UTC.
      Assert.Equal(new DateTime(2030, 6, 30, 18, 0, 0, DateTimeKind.Utc), read.AccessUntil.Value.ToUniversalTime());
      // The string "true" does not allow access, and an until that does not parse gives no time.
      read = AccountClient.Read("{\"ok\":true,\"username\":\"amira\",\"access\":{\"allowed\":\"true\",\"until\":\"never\"}}");
      Assert.False(read.AccessAllowed);
      Assert.Null(read.AccessUntil);
    }

    [Fact]
    public void NewsKeepsOnlyWellFormedPostsAndBadJsonGivesNone() {
      Assert.Empty(AccountClient.ReadNews("{\"posts\": [ {\"title\""));
      Assert.Empty(AccountClient.ReadNews("{\"posts\": \"none\"}"));
      // The number entry is dropped, and a post without a summary keeps one with an empty summary.
      var posts = AccountClient.ReadNews("{\"posts\": [1, {\"title\": \"Season two\"}]}");
      Assert.Equal("Season two", Assert.Single(posts).Title);
      Assert.Equal(string.Empty, posts[0].Summary);
    }

    [Fact]
    public void AnAccountFileThatCannotBeReadBackCountsAsSignedOut() {
      var store = new AccountStore(this.home);
      Assert.True(store.Save(new SavedAccount("amira", "key")));
      Assert.Equal("key", store.Load().DeviceToken);
      // Overwrites the saved account with five bytes that cannot be read back, which must load as
      // signed out.
      File.WriteAllBytes(Path.Combine(this.home, "account.dat"), new byte[] { 1, 2, 3, 4, 5 });
      Assert.Null(store.Load());
      // A username with a line break can be saved, yet loading it gives null, the same as no
      // account.
      Assert.True(store.Save(new SavedAccount("amira\nbaybars", "key")));
      Assert.Null(store.Load());
    }
  }
}
