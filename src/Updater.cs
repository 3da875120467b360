using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Mamluk.Launcher
{
    /// <summary>Where an install stands.</summary>
    public enum Phase { Downloading, Checking, Unpacking }

    /// <summary>One progress reading for the UI.</summary>
    public struct InstallProgress
    {
        public Phase Phase;
        public long Done;
        /// <summary>
        /// 0 while checking, and during a download whose size neither the server nor the manifest
        /// gives.
        /// </summary>
        public long Total;
        public double BytesPerSecond;
    }

    /// <summary>Game folder vs website manifest.
    ///   Manifest lines (also inside the zip as version.txt):
    ///     version=0.4.3
    ///     commit=0acd1e5b4e2a1d32d44706da39a1ff6b974aa31c
    ///     file=build/game/Mamluk-0.4.3-7488b86.zip
    ///     sha256=...</summary>
    public sealed class Updater
    {
        private const string ManifestName = "manifest.txt";
        private const string GameExecutable = "Mamluk.exe";
        private const string VersionFile = "version.txt";
        private const string LauncherFile = "MamlukLauncher.exe";
        private const string NewLauncherSuffix = ".new";
        private const string OldLauncherSuffix = ".old";
        private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(8);
        private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

        public const string AccountVariable = "MAMLUK_ACCOUNT";
        public const string DeviceTokenVariable = "MAMLUK_DEVICE_TOKEN";
        /// <summary>The EXE that started the game.</summary>
        public const string LauncherVariable = "MAMLUK_LAUNCHER";

        private readonly string gameFolder;
        private readonly string newGameFolder;
        private readonly string oldGameFolder;
        private readonly string downloads;

        public Updater(string site, string home)
        {
            // Site always ends in "/", so appending "game/" never gives a double or missing slash.
            Site = site.EndsWith("/") ? site : site + "/";
            Home = home;
            gameFolder = Path.Combine(home, "game");
            newGameFolder = Path.Combine(home, "game.new");
            oldGameFolder = Path.Combine(home, "game.old");
            downloads = Path.Combine(home, "downloads");
            // Older .NET Framework defaults may leave TLS 1.2 switched off.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        }

        public string Site { get; }
        public string Home { get; }

        /// <summary>What is on disk now, or null if the game folder is incomplete.</summary>
        public Dictionary<string, string> Installed()
        {
            string footprint = Path.Combine(gameFolder, VersionFile);
            // Without Mamluk.exe the folder is empty or half unpacked: download that commit again.
            if (!File.Exists(footprint) || !File.Exists(Path.Combine(gameFolder, GameExecutable))) return null;
            return ParseLines(File.ReadAllText(footprint));
        }

        /// <summary>The website's manifest, or null if it could not be read. Does not touch the home folder.</summary>
        public async Task<Dictionary<string, string>> FetchManifest(CancellationToken cancel)
        {
            try
            {
                using (HttpClient http = new HttpClient { Timeout = ManifestTimeout })
                {
                    HttpResponseMessage response = await http.GetAsync(Site + "game/" + ManifestName, cancel);
                    if (!response.IsSuccessStatusCode) return null;
                    Dictionary<string, string> lines = ParseLines(await response.Content.ReadAsStringAsync());
                    return new[] { "version", "commit", "file", "sha256" }.All(lines.ContainsKey) ? lines : null;
                }
            }
            catch (Exception e) when (!(e is OperationCanceledException) || !cancel.IsCancellationRequested) { return null; }
        }

        public static bool NeedsUpdate(Dictionary<string, string> installed, Dictionary<string, string> wanted)
        {
            string commit, version;
            // The checks short-circuit, so each out value is compared only after TryGetValue found
            // it. A missing key counts as out of date.
            return installed == null
                || !installed.TryGetValue("commit", out commit) || commit != wanted["commit"]
                || !installed.TryGetValue("version", out version) || version != wanted["version"];
        }

        public static bool GameIsRunning()
        {
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(GameExecutable)).Length > 0;
        }

        /// <summary>Downloads the archive, checks its hash and unpacks it. Anything already
        ///   downloaded and not unpacked yet (a missed offer from an earlier run) is covered -
        ///   the hash decides - and anything else goes on a <name>.part file first.</summary>
        public async Task Install(Dictionary<string, string> wanted, IProgress<InstallProgress> progress, CancellationToken cancel)
        {
            string file = Path.GetFileName(wanted["file"]);
            Directory.CreateDirectory(downloads);
            string archive = Path.Combine(downloads, file);
            string expected = wanted["sha256"];

            // An archive already in downloads is reused when its hash matches, which saves a
            // second download.
            if (!File.Exists(archive) || !await Task.Run(() => HashMatches(archive, expected), cancel))
            {
                string size;
                long bytes;
                // A missing or unreadable size leaves bytes at 0. It is used only when the server
                // sends no Content-Length.
                long.TryParse(wanted.TryGetValue("size", out size) ? size : "0", out bytes);
                await Download(Site + "game/" + file, archive, bytes, progress, cancel);
                progress.Report(new InstallProgress { Phase = Phase.Checking });
                if (!await Task.Run(() => HashMatches(archive, expected), cancel))
                {
                    File.Delete(archive);
                    throw new InvalidDataException("The download was damaged. Try again.");
                }
            }
            await Task.Run(() => Unpack(archive, progress, cancel), cancel);
            // After a successful unpack every file in downloads is removed. Files still locked are
            // left for a later run.
            foreach (string left in Directory.GetFiles(downloads)) TryDelete(left);
        }

        /// <summary>Replaces this EXE from the website, if the manifest carries a newer one.
        ///   Windows will not overwrite a running EXE; the old one is moved to <name>.old and
        ///   is removed at the next start. <name>.new.part is the download in progress.</summary>
        public static async Task<bool> UpdateLauncher(string site, Dictionary<string, string> wanted,
                                                      string exe, Version running, CancellationToken cancel)
        {
            string expected, offered;
            Version newer;
            if (!wanted.TryGetValue("launcher_version", out offered) ||
                !wanted.TryGetValue("launcher_sha256", out expected) ||
                !Version.TryParse(offered, out newer) || newer.CompareTo(running) <= 0) return false;
            string fresh = exe + NewLauncherSuffix, old = exe + OldLauncherSuffix;
            try
            {
                await Download(site + "game/" + LauncherFile, fresh, 0, new Progress<InstallProgress>(), cancel);
                // Both the hash and the signature check must pass before the running EXE is
                // touched.
                if (!await Task.Run(() => HashMatches(fresh, expected)
                    && LauncherSignature.MayReplace(exe, fresh), cancel)) return false;
                // File.Move fails when the target exists, so an <exe>.old left by an earlier run is
                // removed first.
                File.Delete(old);
                File.Move(exe, old);
                try { File.Move(fresh, exe); }
                // If the new EXE cannot be put in place, give the old one back.
                catch (Exception) { File.Move(old, exe); throw; }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is HttpRequestException) { return false; }
            finally { TryDelete(fresh); TryDelete(fresh + ".part"); }
        }

        /// <summary>At the next start after the replacement above: the old EXE is not running anymore.</summary>
        public static void RemoveOldLauncher(string exe)
        {
            TryDelete(exe + OldLauncherSuffix);
            TryDelete(exe + NewLauncherSuffix);
            TryDelete(exe + NewLauncherSuffix + ".part");
        }

        public void StartGame(SavedAccount account)
        {
            Process.Start(GameStartInfo(account));
        }

        /// <summary>The start on its own, so a test can see what the game is given without
        ///   starting the executable.</summary>
        public ProcessStartInfo GameStartInfo(SavedAccount account)
        {
            return new ProcessStartInfo
            {
                FileName = Path.Combine(gameFolder, GameExecutable),
                WorkingDirectory = gameFolder,
                UseShellExecute = false,
                EnvironmentVariables =
                {
                    [AccountVariable] = account.Username,
                    [DeviceTokenVariable] = account.DeviceToken,
                    [LauncherVariable] = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? string.Empty
                }
            };
        }

        /// <summary>The download is written to a .part file and renamed with File.Move once
        ///   complete - rename, not copy. An existing file at the target is deleted first, so
        ///   the hash check after this download runs against the new file, not the old one.</summary>
        private static async Task Download(string url, string path, long expected, IProgress<InstallProgress> progress, CancellationToken cancel)
        {
            string partial = path + ".part";
            // No whole-request limit, so a long download is never cut short. The stall check below
            // catches a dead connection per read.
            using (HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            using (HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? expected;
                using (Stream source = await response.Content.ReadAsStreamAsync())
                using (FileStream target = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[64 * 1024];
                    Stopwatch clock = Stopwatch.StartNew();
                    long done = 0, lastReport = 0;
                    while (true)
                    {
                        Task<int> reading = source.ReadAsync(buffer, 0, buffer.Length, cancel);
                        // A read that gives nothing for StallTimeout counts as a stall. The delay
                        // also ends when the caller cancels, so the next line turns that case into
                        // a cancellation instead of a stall error.
                        if (await Task.WhenAny(reading, Task.Delay(StallTimeout, cancel)) != reading)
                        {
                            cancel.ThrowIfCancellationRequested();
                            throw new IOException("The download stopped. Check your connection and try again.");
                        }
                        int read = await reading;
                        if (read <= 0) break;
                        await target.WriteAsync(buffer, 0, read, cancel);
                        done += read;
                        // Redrawing the bar on every 64 KiB chunk repaints far faster than it reads.
                        if (clock.ElapsedMilliseconds - lastReport < 100 && done != total) continue;
                        lastReport = clock.ElapsedMilliseconds;
                        progress.Report(new InstallProgress
                        {
                            Phase = Phase.Downloading, Done = done, Total = total,
                            BytesPerSecond = done / Math.Max(0.1, clock.Elapsed.TotalSeconds)
                        });
                    }
                }
            }
            // Same reason: File.Move will not overwrite, so the old archive goes before the
            // rename.
            if (File.Exists(path)) File.Delete(path);
            File.Move(partial, path);
        }

        private void Unpack(string archive, IProgress<InstallProgress> progress, CancellationToken cancel)
        {
            // Each unpack starts from an empty game.new, so files left by an earlier failed unpack
            // never mix in.
            DeleteFolder(newGameFolder);
            string root = Path.GetFullPath(newGameFolder) + Path.DirectorySeparatorChar;
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                // Progress counts uncompressed bytes and reports about once per MiB, plus once at
                // the end.
                long total = zip.Entries.Sum(entry => entry.Length), done = 0, lastReport = 0;
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    cancel.ThrowIfCancellationRequested();
                    string name = entry.FullName.Replace('\\', '/');
                    while (name.StartsWith("./")) name = name.Substring(2);
                    if (name.Length == 0 || name.EndsWith("/")) continue;     // folder entries
                    string target = Path.GetFullPath(Path.Combine(newGameFolder, name));
                    // The root ends in a separator, so a sibling such as "game.new2" does not pass
                    // as inside "game.new". Any entry that resolves outside the folder, through
                    // ".." or an absolute path, stops the whole unpack.
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The archive tried to write outside the game folder.");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream from = entry.Open())
                    using (FileStream to = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                        from.CopyTo(to);
                    done += entry.Length;
                    if (done - lastReport < 1024 * 1024 && done != total) continue;
                    lastReport = done;
                    progress.Report(new InstallProgress { Phase = Phase.Unpacking, Done = done, Total = total });
                }
            }
            // An archive without the executable would make Installed() report nothing, so it is
            // rejected before the swap.
            if (!File.Exists(Path.Combine(newGameFolder, GameExecutable)))
            {
                DeleteFolder(newGameFolder);
                throw new InvalidDataException("The archive has no " + GameExecutable + ".");
            }
            // Move, not copy: a folder move is atomic and a copy is not.
            DeleteFolder(oldGameFolder);
            if (Directory.Exists(gameFolder))
            {
                CloseLeftovers(gameFolder);             // a running exe keeps its folder open
                Directory.Move(gameFolder, oldGameFolder);
            }
            Directory.Move(newGameFolder, gameFolder);
            DeleteFolder(oldGameFolder);
        }

        /// <summary>Closes every process running from the given folder; returns how many.</summary>
        public static int CloseLeftovers(string folder)
        {
            // Trimming and then adding one separator gives the same root whether the caller passed
            // a trailing separator or not.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            int closed = 0;
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    // MainModule throws for processes this one may not inspect; the catch below
                    // skips them.
                    string file = process.MainModule?.FileName;
                    if (file == null || !Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    process.Kill();
                    process.WaitForExit(3000);      // the folder is not free while the process still maps a page
                    closed++;
                }
                catch (Exception) { }               // processes that cannot be inspected are skipped
                finally { process.Dispose(); }
            }
            return closed;
        }

        private static bool HashMatches(string path, string expected)
        {
            using (FileStream file = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return string.Equals(BitConverter.ToString(sha.ComputeHash(file)).Replace("-", string.Empty),
                                     expected, StringComparison.OrdinalIgnoreCase);
        }

        private static Dictionary<string, string> ParseLines(string text)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string line in text.Split('\n'))
            {
                int split = line.IndexOf('=');
                // A key needs at least one character before "=". Trim removes the "\r" of CRLF
                // lines, and a repeated key keeps its last value.
                if (split > 0) result[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
            return result;
        }

        private static void DeleteFolder(string path)
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }
    }
}
