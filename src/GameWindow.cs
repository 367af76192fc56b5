/*
 * Hosts the game website in a WebView2 window and adds launcher updates, cache clearing on new
 * game versions, a kept sign-in and fullscreen. When the form is shown, Start reads an update
 * manifest and may hand off to SelfUpdate, which writes a batch script that waits for this process
 * to exit, copies the new files over it and relaunches. Otherwise Start compares the site's
 * changelog version with the one saved in the data folder, sets up WebView2 and navigates. A
 * script injected into each new document restores the kept sign-in and turns F11 into a message.
 * Sign-in messages from the site's origin go to auth.json, and the script is then reinstalled.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MercCity
{
  class GameWindow : Form
  {
    const string AppVersion = Program.Version;

    /// <summary>
    /// Template for the injected script: InstallPageScript fills %VERSION%, %AUTH% and %ORIGIN%.
    /// %AUTH% is base64 of UTF-8 JSON, rebuilt in the page by atob, escape and decodeURIComponent.
    /// An empty value leaves page storage alone, and 'out' removes the stored sign-in. The F11
    /// listener uses the capture phase and prevents the default action, then posts 'fullscreen' to
    /// OnWebMessage.
    /// </summary>
    const string DesktopScript = "(function () {\r\n  window.MERC_DESKTOP = '%VERSION%';\r\n  // The sign-in the app kept is the latest one (the page's storage can lag a few seconds behind a\r\n  // change): put it back if they differ. 'out' = signed out.\r\n  try {\r\n    var saved = '%AUTH%';\r\n    if (saved && location.origin === '%ORIGIN%') {\r\n      if (saved === 'out') localStorage.removeItem('merc_auth');\r\n      else { var a = decodeURIComponent(escape(atob(saved))); if (localStorage.getItem('merc_auth') !== a) localStorage.setItem('merc_auth', a); }\r\n    }\r\n  } catch (err) {}\r\n  window.addEventListener('keydown', function (e) {\r\n    if (e.key === 'F11') { e.preventDefault(); try { window.chrome.webview.postMessage('fullscreen'); } catch (err) {} }\r\n  }, true);\r\n})();";

    readonly string site;
    readonly bool dev;
    readonly string dataDir;
    readonly WebView2 web;
    readonly Label status;
    bool fullscreen;
    FormWindowState restoreState;
    Rectangle restoreBounds;
    readonly string startUrl;
    /// <summary>
    /// Id of the currently registered document script, kept so a reinstall can remove the old copy
    /// first.
    /// </summary>
    string pageScriptId;

    public GameWindow(string site, bool dev, string startUrl, string data)
    {
      this.site = site;
      this.dev = dev;
      this.startUrl = startUrl;
      // With no data folder given, everything lives under LocalApplicationData\MercCity.
      dataDir = data ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MercCity");
      Directory.CreateDirectory(dataDir);

      Text = "Merc City";
      BackColor = Color.FromArgb(14, 11, 10);
      ClientSize = new Size(1280, 720);
      MinimumSize = new Size(800, 480);
      StartPosition = FormStartPosition.CenterScreen;
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

      status = new Label();
      status.Dock = DockStyle.Fill;
      status.TextAlign = ContentAlignment.MiddleCenter;
      status.ForeColor = Color.FromArgb(232, 184, 60);
      status.Font = new Font("Segoe UI", 14, FontStyle.Bold);
      status.Text = "MERC CITY\n\nChecking for updates...";
      Controls.Add(status);

      web = new WebView2();
      web.Dock = DockStyle.Fill;
      web.DefaultBackgroundColor = BackColor;
      web.Visible = false;
      Controls.Add(web);

      // Start runs once the form is first shown, so the status label is visible during the network
      // checks and the dialogs have an owner window.
      Shown += async delegate { await Start(); };
    }

    async Task Start()
    {
      // Is there a newer launcher? Offer to swap it in before loading anything.
      string manifest = await Fetch(site + "/desktop/latest.json");
      if (manifest != null)
      {
        string launcher = JsonString(manifest, "launcher");
        string download = JsonString(manifest, "download");
        // NewerThan returns false for unparseable versions, so a malformed manifest just skips the
        // offer.
        if (launcher != null && download != null && NewerThan(launcher, AppVersion))
        {
          string notes = JsonString(manifest, "notes") ?? "";
          var answer = MessageBox.Show(this, "A new version of the Merc City app is out (" + launcher + ", you have " + AppVersion + ").\n\n" + notes + "\n\nUpdate now? It only takes a moment.", "Merc City update", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
          // A relative download such as "/desktop/app.zip" is prefixed with the site. True from
          // SelfUpdate means the window is already closing, so loading stops; false falls through
          // to a normal start.
          if (answer == DialogResult.Yes && await SelfUpdate(download.StartsWith("http") ? download : site + download)) return;
        }
      }

      // Ask the site for the current game version and compare it with the one we loaded last time.
      string changelog = await Fetch(site + "/changelog.json");
      string version = changelog == null ? null : JsonString(changelog, "version");
      string saved = Path.Combine(dataDir, "game-version.txt");
      string current = File.Exists(saved) ? File.ReadAllText(saved).Trim() : "";
      // On first run current is "", so update is true but no cache is cleared and the label says
      // Loading. An unreachable changelog gives a null version: no update, and the saved file is
      // left alone.
      bool update = version != null && version != current;

      status.Text = "MERC CITY\n\n" + (update && current != "" ? "Updating to " + version + "..." : "Loading...");

      try
      {
        var opts = new CoreWebView2EnvironmentOptions("--ignore-gpu-blocklist --enable-gpu-rasterization --enable-zero-copy --disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows --autoplay-policy=no-user-gesture-required --force_high_performance_gpu", null, null);
        // The browser profile (cookies, localStorage, caches) is stored under the data folder.
        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dataDir, "WebView2"), opts);
        await web.EnsureCoreWebView2Async(env);
      }
      catch (Exception ex)
      {
        MessageBox.Show(this, "Merc City needs the Microsoft Edge WebView2 Runtime, which comes with Windows 10 and 11.\n\nGet it from https://developer.microsoft.com/microsoft-edge/webview2/ and try again.\n\n(" + ex.Message + ")", "Merc City", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Close();
        return;
      }

      var core = web.CoreWebView2;
      var settings = core.Settings;
      // The dev flag alone controls dev tools, default context menus and browser accelerator keys.
      settings.AreDevToolsEnabled = dev;
      settings.AreDefaultContextMenusEnabled = dev;
      settings.IsStatusBarEnabled = false;
      settings.IsZoomControlEnabled = false;
      settings.AreBrowserAcceleratorKeysEnabled = dev;
      settings.IsGeneralAutofillEnabled = false;
      settings.IsPasswordAutosaveEnabled = false;

      // Got a new version: clear the WebView2's cached files (disk cache, cache storage and service workers)
      // so the refreshed page folder is what it actually loads (otherwise it keeps serving its own old copy of those).
      if (update && current != "")
      {
        // Only runs when moving away from a known earlier version.
        await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage | CoreWebView2BrowsingDataKinds.ServiceWorkers);
      }
      // Written only after the cache clearing has finished.
      if (version != null) File.WriteAllText(saved, version);

      // Every popup request is taken over: http and https links open in the default browser, and
      // any other scheme is dropped.
      core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; OpenExternal(e.Uri); };
      core.ContainsFullScreenElementChanged += delegate { SetFullscreen(core.ContainsFullScreenElement); };
      core.DocumentTitleChanged += delegate { Text = string.IsNullOrEmpty(core.DocumentTitle) ? "Merc City" : core.DocumentTitle; };
      core.WebMessageReceived += OnWebMessage;
      // The page's login lib sends the player to game.html after sign-in; that's the website's page, so instead
      // of it we drop them back into the game folder (which remembers their login).
      core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
      {
        Uri u;
        // Matches scheme, host and port against SiteOrigin, case-insensitive on the path, and
        // ignores the query string: for example site + "/game.html?x=1" is redirected.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && u.GetLeftPart(UriPartial.Authority) == SiteOrigin() && u.AbsolutePath.Equals("/game.html", StringComparison.OrdinalIgnoreCase))
        {
          e.Cancel = true;
          core.Navigate(site + "/play/index.html");
          return;
        }
      };

      core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
      {
        // Cancelled navigations, such as the game.html redirect above, are not treated as offline.
        if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
        {
          core.NavigateToString(OfflinePage(e.WebErrorStatus.ToString()));
        }

        // The status label gives way after the first completed navigation, whether or not it
        // succeeded.
        web.Visible = true;
        status.Visible = false;
      };

      // Installed before the first Navigate so the very first document already receives the
      // script.
      await InstallPageScript();

      // Straight into the game folder - same URL as the in-game play tab - rather than the website's front door.
      core.Navigate(startUrl ?? (site + "/play/index.html"));
    }

    async Task InstallPageScript()
    {
      var core = web.CoreWebView2;
      // Removing the previous registration keeps a single copy of the script running per document.
      if (pageScriptId != null) core.RemoveScriptToExecuteOnDocumentCreated(pageScriptId);
      // Values are spliced into single-quoted JavaScript; base64 text contains no quotes.
      string script = DesktopScript.Replace("%VERSION%", AppVersion).Replace("%AUTH%", SavedAuth64()).Replace("%ORIGIN%", SiteOrigin());
      pageScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
    }

    string AuthFile() { return Path.Combine(dataDir, "auth.json"); }

    string SavedAuth64()
    {
      try
      {
        if (File.Exists(AuthFile()))
        {
          string t = File.ReadAllText(AuthFile()).Trim();
          // An empty file means signed out ("out"). A missing file or a read error yields "",
          // which the page script ignores.
          return t == "" ? "out" : Convert.ToBase64String(Encoding.UTF8.GetBytes(t));
        }
      }
      catch { }
      return "";
    }

    /// <summary>
    /// Called from the message handler without awaiting; any failure is swallowed.
    /// </summary>
    async void SaveAuth(string json)
    {
      try
      {
        // An empty string or the literal "null" records a sign-out as an empty file. Text starting
        // with "{" and under 8192 chars is stored, and anything else is ignored without
        // reinstalling.
        if (string.IsNullOrEmpty(json) || json == "null") File.WriteAllText(AuthFile(), "");
        else if (json.StartsWith("{") && json.Length < 8192) File.WriteAllText(AuthFile(), json);
        else return;
        // Only documents created after this carry the new sign-in; the current page keeps what it
        // already has.
        await InstallPageScript();
      }
      catch { }
    }

    string SiteOrigin()
    {
      Uri u;
      // An unparseable site string is returned unchanged as its own origin.
      if (!Uri.TryCreate(site, UriKind.Absolute, out u)) return site;
      return u.GetLeftPart(UriPartial.Authority);
    }

    /* ---------- Self-update (the launcher swaps itself) ---------- */

    async Task<bool> SelfUpdate(string url)
    {
      status.Text = "MERC CITY\n\nDownloading the update...";
      try
      {
        // A fresh temp folder per attempt keeps earlier downloads from clashing.
        string tmp = Path.Combine(Path.GetTempPath(), "MercCityUpdate-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        string zipPath = Path.Combine(tmp, "update.zip");
        using (var wc = new WebClient()) await wc.DownloadFileTaskAsync(new Uri(url), zipPath);

        string files = Path.Combine(tmp, "files");
        ZipFile.ExtractToDirectory(zipPath, files);
        string source = files;
        // Accepts MercCity.exe either at the zip root or inside exactly one top-level folder.
        if (!File.Exists(Path.Combine(source, "MercCity.exe")))
        {
          string[] subs = Directory.GetDirectories(files);
          if (subs.Length == 1 && File.Exists(Path.Combine(subs[0], "MercCity.exe"))) source = subs[0];
          else throw new Exception("the download didn't contain MercCity.exe");
        }

        string target = Path.GetDirectoryName(Application.ExecutablePath);
        string script = Path.Combine(tmp, "update.cmd");
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine(":wait");
        // While this process id still appears in tasklist, find succeeds, so the script waits a
        // second and loops. Once the process exits, it falls through to the copy.
        sb.AppendLine("tasklist /FI \"PID eq " + System.Diagnostics.Process.GetCurrentProcess().Id + "\" | find \"" + System.Diagnostics.Process.GetCurrentProcess().Id + "\" >nul && (timeout /t 1 /nobreak >nul & goto wait)");
        // /E copies subfolders and /Y overwrites without asking. The trailing backslash marks the
        // target as a folder.
        sb.AppendLine("xcopy /E /Y /Q \"" + source + "\\*\" \"" + target + "\\\" >nul");
        sb.AppendLine("start \"\" \"" + Path.Combine(target, "MercCity.exe") + "\"");
        File.WriteAllText(script, sb.ToString());

        var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"" + script + "\"");
        psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
        psi.CreateNoWindow = true;
        psi.UseShellExecute = false;
        System.Diagnostics.Process.Start(psi);
        // Closing lets the process exit, which ends the script's wait loop.
        Close();
        return true;
      }
      catch (Exception ex)
      {
        // Any failure (download, extraction, missing exe) falls back to starting the current
        // version.
        MessageBox.Show(this, "The update didn't work (" + ex.Message + "). Starting the game anyway - you can download the new version from the website.", "Merc City update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        status.Text = "MERC CITY\n\nLoading...";
        return false;
      }
    }

    static async Task<string> Fetch(string url)
    {
      try
      {
        // Appends a cache-busting t=<UTC ticks>, joined with & when the URL already has a query.
        string u = url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
        var req = (HttpWebRequest)WebRequest.Create(u);
        req.Timeout = 6000;
        req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        req.UserAgent = "MercCityDesktop/" + AppVersion;
        var work = req.GetResponseAsync();
        // Races the response against a 6-second delay. If the delay wins, the request is aborted
        // and the caller gets null.
        if (await Task.WhenAny(work, Task.Delay(6000)) != work)
        {
          req.Abort();
          return null;
        }

        // The task has already completed here, so Result does not block.
        using (var r = work.Result)
        using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
      }
      catch { return null; }
    }

    static string JsonString(string json, string key)
    {
      // Finds the first "key": "string" pair anywhere in the text, ignoring nesting and allowing
      // backslash escapes. For example {"launcher": "1.2.0"} gives "1.2.0", while a numeric or
      // missing value gives null.
      var m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
      return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
    }

    static bool NewerThan(string a, string b)
    {
      // Compares numerically by component, so "1.10" is newer than "1.9"; a parse failure counts
      // as not newer.
      try { return new Version(a) > new Version(b); } catch { return false; }
    }

    string OfflinePage(string why)
    {
      // Only the error text is HTML-encoded; the site string goes in as it is.
      return "<html><body style='background:#0e0b0a;color:#e8b83c;font-family:Segoe UI,sans-serif;display:flex;align-items:center;justify-content:center;height:100vh;margin:0'><div style='text-align:center'><h1 style='color:#e84834'>MERC CITY</h1><p>Couldn't reach the game (" + WebUtility.HtmlEncode(why) + ").</p><p>Check your connection, then <a style='color:#fff' href='" + site + "/play/index.html'>try again</a>.</p></div></body></html>";
    }

    void SetFullscreen(bool on)
    {
      // Repeated requests are ignored so the saved restore state is not overwritten with
      // fullscreen bounds.
      if (on == fullscreen) return;
      fullscreen = on;
      if (on)
      {
        restoreState = WindowState;
        restoreBounds = Bounds;
        FormBorderStyle = FormBorderStyle.None;
        // Dropping to Normal first lets a maximized window be resized to cover the whole screen.
        WindowState = FormWindowState.Normal;
        Bounds = Screen.FromControl(this).Bounds;
      }
      else
      {
        FormBorderStyle = FormBorderStyle.Sizable;
        // Bounds go back before the state, so a window that was maximized returns maximized over
        // its earlier normal size.
        Bounds = restoreBounds;
        WindowState = restoreState;
      }
    }

    static void OpenExternal(string uri)
    {
      if (uri == null) return;
      if (uri.StartsWith("https://") || uri.StartsWith("http://"))
      {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); } catch { }
      }
    }

    void OnWebMessage(object s, CoreWebView2WebMessageReceivedEventArgs e)
    {
      string msg = e.TryGetWebMessageAsString();
      // F11 from the page toggles, while fullscreen element changes set the mode directly.
      if (msg == "fullscreen") { SetFullscreen(!fullscreen); return; }
      // Only the site's own pages may change the kept sign-in.
      Uri u;
      // Strips the 5-character "auth:" prefix, so "auth:{...}" stores "{...}". The sender's origin
      // must equal SiteOrigin.
      if (msg != null && msg.StartsWith("auth:") && Uri.TryCreate(e.Source, UriKind.Absolute, out u) && u.GetLeftPart(UriPartial.Authority) == SiteOrigin()) { SaveAuth(msg.Substring(5)); return; }
    }
  }
}
