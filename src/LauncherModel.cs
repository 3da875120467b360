using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Mamluk.Launcher {
    /// <summary>
    /// What the launcher shows and decides: whether the game is up to date, whether you
    /// are logged in, and what the button says. The part that draws it is LauncherForm.
    /// 
    /// The game and your login are kept apart. Either succeeding is not enough on its own;
    /// the button means "play" only when both have.
    /// </summary>
    public sealed class LauncherModel {
        readonly Updater updater;
        readonly AccountClient accounts;
        readonly AccountStore store;
        readonly CancellationTokenSource closing = new CancellationTokenSource();

        // The work that is running, so that it can be awaited.
        public Task Installing { get; private set; } = Task.CompletedTask;
        public Task UpdatingLauncher { get; private set; } = Task.CompletedTask;
        public Task CheckingAccount { get; private set; } = Task.CompletedTask;
        public Task FetchingNews { get; private set; } = Task.CompletedTask;

        // The function updates the launcher itself; it may be left out.
        public LauncherModel(Updater updater, AccountClient accounts, AccountStore store,
            Func<Dictionary<string, string>, CancellationToken, Task> updateLauncher = null) {
            this.updater = updater;
            this.accounts = accounts;
            this.store = store;
            this.updateLauncher = updateLauncher;
        }
        /// <summary>
        /// Null when no function was given; Run then stores a completed task in UpdatingLauncher
        /// instead.
        /// </summary>
        readonly Func<Dictionary<string, string>, CancellationToken, Task> updateLauncher;

        /// <summary>
        /// Both phases start at Checking, so the button stays inactive until each side has
        /// reported.
        /// </summary>
        GamePhase game = GamePhase.Checking;
        AccountPhase account = AccountPhase.Checking;
        double fraction = -1d;                 // -1 = indeterminate
        string title = "Checking for updates...";
        string detail = string.Empty;

        SavedAccount signedIn;                 // handed to the game when you play
        string loginProblem = string.Empty;    // why the login form is back
        string accountNote = string.Empty;     // under "Signed in as", or ""
        string formUsername = string.Empty;    // what to put in the field if the form is rebuilt
        /// <summary>
        /// Each account request takes the next number here. An answer whose number is no longer the
        /// latest is dropped, so a late reply cannot undo a sign-out or a newer request.
        /// </summary>
        int accountRequest;
        /// <summary>
        /// This only rises, once per ShowSignedOut, so the form is rebuilt even when the username
        /// is the same.
        /// </summary>
        int formVersion;
        List<NewsPost> news = new List<NewsPost>();

        /// <summary>Whether the signed-in account may enter the game now.</summary>
        bool accessAllowed;

        public event Action Changed;           // the form repaints when this fires
        public event Action GameStarted;       // the game is running; hide the launcher

        // -- What is on screen -----------------------------------------------------

        /// <summary>Play appears only when both the game and the login have finished.</summary>
        public bool CanPlay =>
            (game == GamePhase.Ready || game == GamePhase.ReadyOffline)
            && account == AccountPhase.SignedIn && accessAllowed;

        /// <summary>
        /// A failed game outranks anything about the account.
        /// </summary>
        bool CanRetry => game == GamePhase.Failed;

        /// <summary>
        /// Only for a signed-in account the website refused, and never while TRY AGAIN is showing.
        /// </summary>
        bool CanCheckAgain => !CanRetry && account == AccountPhase.SignedIn && !accessAllowed;

        /// <summary>The main button wears one label at a time: TRY AGAIN after the game
        /// failed, CHECK AGAIN to ask the website again whether a refused account may now
        /// come in, and PLAY otherwise.</summary>
        public string MainLabel => CanRetry ? "TRY AGAIN" : CanCheckAgain ? "CHECK AGAIN" : "PLAY";
        /// <summary>
        /// Every path that sets the phase to SignedIn also sets signedIn, so it is not null here.
        /// </summary>
        public string SignedInAs => account == AccountPhase.SignedIn ? signedIn.Username : string.Empty;
        public string LoginProblem => loginProblem;
        public string AccountNote => accountNote;
        public string FormUsername => formUsername;

        // The form shows either the login form or who is signed in.
        public bool LoginShowing => account == AccountPhase.SignedOut || account == AccountPhase.SigningIn;

        /// <summary>
        /// The three run side by side and none awaits another. The game and the login finish in
        /// either order.
        /// </summary>
        public void Start() {
            Installing = Run();
            CheckingAccount = CheckAccount();
            FetchingNews = FetchNews();
        }

        /// <summary>
        /// Each task catches the cancellation and returns without changing what is shown.
        /// </summary>
        public void Stop() => closing.Cancel();

        /// <summary>All of it as plain data, which is also what the launcher's web page
        /// reads.</summary>
        public Dictionary<string, object> State() => new Dictionary<string, object> {
            ["game"] = new Dictionary<string, object> {
                ["title"] = title,
                ["detail"] = game == GamePhase.Ready ? ReadyDetail : detail,
                ["fraction"] = fraction,
                ["busy"] = game == GamePhase.Checking || game == GamePhase.Installing,
                ["problem"] = game == GamePhase.Failed || game == GamePhase.ReadyOffline
            },
            ["account"] = new Dictionary<string, object> {
                ["phase"] = account.ToString(),
                ["username"] = SignedInAs,
                ["problem"] = loginProblem,
                ["note"] = accountNote,
                ["noteIsReason"] = account == AccountPhase.SignedIn && !accessAllowed,
                // The form is rebuilt only when this changes.
                ["formUsername"] = formUsername,
                ["formVersion"] = formVersion
            },
            ["main"] = new Dictionary<string, object> {
                ["label"] = MainLabel,
                ["active"] = CanPlay || CanRetry || CanCheckAgain,
                // "active" greens the button and "play" only changes the label and what a
                // click does, so "try again" and "check again" get their own meaning here.
                ["play"] = !CanRetry && !CanCheckAgain
            },
            ["news"] = news.ConvertAll(post => new Dictionary<string, object> {
                ["title"] = post.Title,
                ["summary"] = post.Summary
            }),
            ["launcherVersion"] = Assembly.GetExecutingAssembly().GetName().Version
                .ToString(3)             // major.minor.build - the revision is left out
        };

        /// <summary>What "ready" says depends on the account.</summary>
        string ReadyDetail {
            get {
                switch (account) {
                    case AccountPhase.SignedOut:
                    case AccountPhase.SigningIn: return "Log in to play.";
                    case AccountPhase.Checking: return "Checking your account...";
                    default:
                        return accessAllowed
                            ? "Press Play to enter the game."
                            : "World 1 is closed to this account for now.";
                }
            }
        }

        /// <summary>Check the game, and install or update it if it needs to be.</summary>
        async Task Run() {
            // Run is also called again from PressMain after a failure, so it starts over from
            // Checking.
            SetGame(GamePhase.Checking, "Checking for updates...", string.Empty, -1d);
            try {
                Dictionary<string, string> installed = updater.Installed();
                Dictionary<string, string> wanted = await updater.FetchManifest(closing.Token);

                // Without a manifest there is nothing to update from; a game already
                // installed can still be played as it is.
                if (wanted == null) {
                    // With no manifest, an installed game is playable at whatever version it has,
                    // so the bar shows full. Without an installed game there is nothing to play.
                    SetGame(installed != null ? GamePhase.ReadyOffline : GamePhase.Failed,
                            "The game server cannot be reached",
                            installed != null
                                ? "Mamluk " + VersionOf(installed) + " is installed. You may not be able to enter."
                                : "Connect to the internet and try again.",
                            installed != null ? 1d : -1d);
                    return;
                }

                // The launcher updates itself alongside the game, without waiting for it.
                UpdatingLauncher = updateLauncher?.Invoke(wanted, closing.Token) ?? Task.CompletedTask;

                if (Updater.NeedsUpdate(installed, wanted)) {
                    // Only checked when an update is needed. A running game that is already
                    // current still ends up Ready.
                    if (Updater.GameIsRunning()) {
                        // The game cannot be updated while it is running.
                        SetGame(GamePhase.Failed, "Mamluk " + wanted["version"] + " is ready to install",
                                "Close the game, then try again.", -1d);
                        return;
                    }
                    string verb = installed == null ? "Installing" : "Updating to";
                    SetGame(GamePhase.Installing, verb + " Mamluk " + wanted["version"], "Starting the download...", 0d);
                    // Progress<T> posts each report to the context it was created on, so reports
                    // arrive after the fact and may trail the end of the install.
                    await updater.Install(wanted, new Progress<InstallProgress>(p => ShowProgress(p, verb, wanted["version"])), closing.Token);
                }
                // Also reached when nothing needed installing.
                SetGame(GamePhase.Ready, "Mamluk " + wanted["version"] + " is ready", string.Empty, 1d);
            } catch (OperationCanceledException) {
                // The launcher closed while this was running - there is nothing to report.
            } catch (Exception exception) {
                SetGame(GamePhase.Failed, "The game could not be installed", Short(exception), -1d);
            }
        }

        void ShowProgress(InstallProgress progress, string verb, string version) {
            // A report posted just before the install ended can arrive after it; it is too late then.
            if (game != GamePhase.Installing) return;
            string heading = verb + " Mamluk " + version;
            switch (progress.Phase) {
                case Phase.Downloading:
                    // The fraction is Done over Total: 50 MB done of 200 MB gives 0.25. A Total of
                    // 0 shows an indeterminate bar instead of dividing by zero.
                    SetGame(GamePhase.Installing, heading,
                        string.Format("{0} of {1} MB, {2:0.0} MB/s", Megabytes(progress.Done), Megabytes(progress.Total),
                            progress.BytesPerSecond / (1024 * 1024)),
                        progress.Total > 0 ? (double)progress.Done / progress.Total : -1d);
                    break;
                case Phase.Checking:
                    SetGame(GamePhase.Installing, heading, "Checking the download...", -1d);
                    break;
                default:
                    SetGame(GamePhase.Installing, heading, "Unpacking...",
                        progress.Total > 0 ? (double)progress.Done / progress.Total : -1d);
                    break;
            }
        }

        /// <summary>
        /// All four values change together and Changed fires once, so the page never sees a mixed
        /// state.
        /// </summary>
        void SetGame(GamePhase newPhase, string newTitle, string newDetail, double newFraction) {
            game = newPhase; title = newTitle; detail = newDetail; fraction = newFraction;
            Changed?.Invoke();
        }

        // -- Account ---------------------------------------------------------------

        /// <summary>Start from what is saved, and ask the website whether it still holds.</summary>
        public async Task CheckAccount() {
            // The number is claimed first, so a sign-out during the check outdates this one.
            int request = ++accountRequest;
            SavedAccount saved = store.Load();
            if (saved == null) {
                ShowSignedOut(string.Empty, string.Empty);
                return;
            }
            // Set before the check so that Log out pressed meanwhile still has an account to tell
            // the site about.
            signedIn = saved;
            account = AccountPhase.Checking;
            Changed?.Invoke();

            SignInResult result;
            // On cancellation the phase is left at Checking. The launcher is closing.
            try { result = await accounts.Check(saved, closing.Token); }
            catch (OperationCanceledException) { return; }
            if (request != accountRequest) return;       // pressed Log out while it was checking

            // Checked before the outcome, so a refused key signs out whatever the outcome says.
            if (result.KeyRefused) {
                // The site no longer wants this key at all, so holding it achieves nothing:
                // show the form and let the next sign-in replace it.
                store.Forget();
                ShowSignedOut(saved.Username, result.Message);
            } else if (result.Outcome == SignInOutcome.SignedIn) {
                // The username comes from the site's answer; the device token stays the saved one.
                ShowSignedIn(new SavedAccount(result.Username, saved.DeviceToken), result);
            } else {
                // The website could not be reached: the saved login may still play.
                accessAllowed = true;
                // Access is allowed, so this note is shown as a plain note, not as a reason.
                accountNote = "The website could not be reached to check this account.";
                account = AccountPhase.SignedIn;
                Changed?.Invoke();
            }
        }

        public async Task PressLogIn(string typedUsername, string password) {
            // Ignored unless signed out, so a second press while signing in does nothing.
            if (account != AccountPhase.SignedOut) return;
            // The username is trimmed; the password is passed exactly as typed.
            string username = (typedUsername ?? string.Empty).Trim();
            if (username.Length == 0 || string.IsNullOrEmpty(password)) {
                loginProblem = "Enter your username and password.";
                Changed?.Invoke();
                return;
            }
            int request = ++accountRequest;
            loginProblem = string.Empty;
            account = AccountPhase.SigningIn;
            Changed?.Invoke();

            SignInResult result;
            try { result = await accounts.LogIn(username, password, closing.Token); }
            catch (OperationCanceledException) { return; }
            // A sign-out while this was waiting raised the number; the answer is then dropped.
            if (request != accountRequest) return;

            if (result.Outcome == SignInOutcome.SignedIn) {
                var saved = new SavedAccount(result.Username, result.DeviceToken);
                // Saved before showing it, so the next start begins from this login.
                store.Save(saved);
                ShowSignedIn(saved, result);
            } else {
                // The typed username goes back into the rebuilt form. Any outcome other than
                // Refused is reported as the website being unreachable.
                ShowSignedOut(username,
                    result.Outcome == SignInOutcome.Refused
                        ? result.Message
                        : "The website cannot be reached. Check your connection and try again.");
            }
        }

        public void PressSignOut() {
            // Taken before ShowSignedOut clears signedIn.
            SavedAccount was = signedIn;
            // Whatever is still on its way belongs to a login that is being thrown away:
            // left alone, it could put you back in when it came in.
            ++accountRequest;
            store.Forget();
            ShowSignedOut(string.Empty, string.Empty);
            if (was != null) accounts.LogOut(was);        // let the site forget it, without holding up the window
        }

        public void PressMain() {
            // The order matches MainLabel: try again, then check again, then play.
            if (CanRetry) { Installing = Run(); return; }
            if (CanCheckAgain) { CheckingAccount = CheckAccount(); return; }
            if (!CanPlay) return;
            try {
                // CanPlay requires SignedIn, so signedIn is not null here.
                updater.StartGame(signedIn);
                GameStarted?.Invoke();
            } catch (Exception exception) {
                // Failing here turns the button into TRY AGAIN, which runs the whole check again.
                SetGame(GamePhase.Failed, "The game could not be started", Short(exception), -1d);
            }
        }

        // -- News ------------------------------------------------------------------

        async Task FetchNews() {
            try {
                news = await accounts.News(closing.Token);
                Changed?.Invoke();
            } catch (OperationCanceledException) {
                // The launcher closed while this was running - there is nothing to report.
            }
        }

        void ShowSignedIn(SavedAccount saved, SignInResult result) {
            signedIn = saved;
            accessAllowed = result.AccessAllowed;
            // A refusal shows the site's message. Otherwise the end of access is shown as a short
            // time and a day with the month name, in the current culture, or nothing if there is
            // no end.
            accountNote = !result.AccessAllowed ? result.Message :
                          result.AccessUntil.HasValue
                              ? string.Format("You can enter until {0:t} on {1:d MMMM}.",
                                              result.AccessUntil.Value, result.AccessUntil.Value)
                              : string.Empty;
            account = AccountPhase.SignedIn;
            Changed?.Invoke();
        }

        void ShowSignedOut(string username, string problem) {
            // Everything tied to the old login is cleared together.
            signedIn = null;
            accessAllowed = false;
            accountNote = string.Empty;
            loginProblem = problem;
            formUsername = username;
            ++formVersion;     // the page rebuilds the form with this username
            account = AccountPhase.SignedOut;
            Changed?.Invoke();
        }

        // -- The parts of it that do not draw -------------------------------------

        static string VersionOf(Dictionary<string, string> info) {
            string version;
            // "?" when the installed info has no version.
            return info.TryGetValue("version", out version) ? version : "?";
        }

        /// <summary>
        /// Integer division truncates: 1,572,864 bytes gives 1.
        /// </summary>
        static long Megabytes(long bytes) => bytes / (1024 * 1024);

        /// <summary>An exception's message, cut short enough for a small window.</summary>
        static string Short(Exception exception) {
            string message = exception.Message;
            // At most 80 characters: a 100-character message becomes its first 77 plus "...".
            // Messages of 80 or fewer are left whole.
            return message.Length <= 80 ? message : message.Substring(0, 77) + "...";
        }

        enum GamePhase { Checking, Installing, Ready, ReadyOffline, Failed }
        enum AccountPhase { Checking, SignedOut, SigningIn, SignedIn }
    }
}
