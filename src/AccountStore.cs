namespace Mamluk.Launcher {
  using System;
  using System.IO;
  using System.Security.Cryptography;
  using System.Text;

  // The account the launcher remembers between sessions: the player's
  // username and the device's saved key.
  public sealed class SavedAccount {
    public SavedAccount(string username, string deviceToken) { this.Username = username; this.DeviceToken = deviceToken; }
    public string Username { get; }
    public string DeviceToken { get; }
  }

  // account.dat under the launcher's home, sealed with Windows DPAPI for
  // the current Windows account; a file that cannot be read back counts
  // as the signed-out state.
  public sealed class AccountStore {
    private const string FileName = "account.dat";
    private const char Separator = '\n';
    /// <summary>
    /// Must stay unchanged. Data protected with one entropy cannot be unprotected with another, so
    /// a new value would make every saved account load as signed out.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Mamluk.Launcher.Account.1");

    private readonly string path;
    public AccountStore(string home) { this.path = Path.Combine(home, FileName); }

    public SavedAccount Load() {
      try {
        if (!File.Exists(this.path)) return null;
        var clear = ProtectedData.Unprotect(File.ReadAllBytes(this.path), Entropy, DataProtectionScope.CurrentUser);
        var parts = Encoding.UTF8.GetString(clear).Split(Separator);
        // Needs exactly two non-empty parts. A username or key containing a newline splits into
        // more parts, so it loads as null.
        return parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0 ? new SavedAccount(parts[0], parts[1]) : null;
      } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is CryptographicException) { return null; }
    }

    // False when the key could not be kept
    public bool Save(SavedAccount account) {
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(this.path));
        var clear = Encoding.UTF8.GetBytes(account.Username + Separator + account.DeviceToken);
        // The new content is fully written to a side file before it replaces account.dat. Between
        // the delete and the move there is no account.dat, which Load reads as signed out.
        var sideFile = this.path + ".new";
        File.WriteAllBytes(sideFile, ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser));
        if (File.Exists(this.path)) File.Delete(this.path);
        File.Move(sideFile, this.path);
        return true;
      } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is CryptographicException) { return false; }
    }

    public void Forget() {
      // File.Delete does not throw for a missing file, so forgetting twice changes nothing.
      try { File.Delete(this.path); }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {}
    }
  }
}
