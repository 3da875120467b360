// The launcher's page: it shows the state the launcher posts, and posts back what the player does.
(function () {
  "use strict";
  var view = window.chrome.webview;
  var formVersion = null;

  function $(id) { return document.getElementById(id); }
  function post(message) { view.postMessage(message); }

  function render(state) {
    var game = state.game, account = state.account, main = state.main;

    $("game-title").textContent = game.title;
    $("game-detail").textContent = game.detail;
    $("game-detail").className = game.problem ? "problem" : "";
    var bar = $("game-progress");
    if (game.fraction < 0) bar.removeAttribute("value"); else bar.value = game.fraction;
    bar.hidden = !game.busy && game.fraction >= 1;
    document.body.classList.toggle("busy", game.busy);

    var form = account.phase === "SignedOut" || account.phase === "SigningIn";
    $("login").hidden = !form;
    $("checking").hidden = account.phase !== "Checking";
    $("signed-in").hidden = account.phase !== "SignedIn";
    if (account.formVersion !== formVersion) {   // rebuilt only then, so typing is never overwritten
      formVersion = account.formVersion;
      $("username").value = account.formUsername;
      $("password").value = "";
    }
    var elements = $("login").elements;
    for (var i = 0; i < elements.length; i++) elements[i].disabled = account.phase === "SigningIn";
    $("login-problem").textContent = account.problem;
    $("signed-in-as").textContent = account.username;
    $("account-note").textContent = account.note;
    $("account-note").className = account.noteIsReason ? "problem" : "";

    $("main").textContent = main.label;
    $("main").disabled = !main.active;
    $("main").className = main.active ? "active" : "";

    var posts = $("posts");
    posts.textContent = "";
    state.news.forEach(function (news) {
      var item = document.createElement("li");
      var title = document.createElement("h3");
      var summary = document.createElement("p");
      title.textContent = news.title;
      summary.textContent = news.summary;
      item.appendChild(title);
      item.appendChild(summary);
      posts.appendChild(item);
    });

    $("version").textContent = "v" + state.launcherVersion;
  }

  view.addEventListener("message", function (event) { render(event.data); });

  $("login").addEventListener("submit", function (event) {   // the button, or Enter in a field
    event.preventDefault();
    post({ cmd: "login", username: $("username").value, password: $("password").value });
  });
  $("sign-out").addEventListener("click", function () { post({ cmd: "signOut" }); });
  $("main").addEventListener("click", function () { post({ cmd: "main" }); });
  $("minimise").addEventListener("click", function () { post({ cmd: "minimise" }); });
  $("close").addEventListener("click", function () { post({ cmd: "close" }); });
  $("titlebar").addEventListener("mousedown", function (event) {
    if (event.button === 0 && event.target.tagName !== "BUTTON") post({ cmd: "drag" });
  });
  Array.prototype.forEach.call(document.querySelectorAll("[data-link]"), function (link) {
    link.addEventListener("click", function (event) {
      event.preventDefault();
      post({ cmd: "open", link: link.getAttribute("data-link") });
    });
  });

  post({ cmd: "ready" });
})();
