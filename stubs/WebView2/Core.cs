// Stand-in for Microsoft.Web.WebView2.Core: the WebView2 runtime is a browser that exists only on Windows.
// Only the members the launcher calls: pages come over HTTP through a disk cache, their scripts run in Jint
// with the few browser objects the launcher's pages use, and each event reaches the app on the UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;

namespace Microsoft.Web.WebView2.Core
{
  public class CoreWebView2EnvironmentOptions
  {
    /// <summary>
    /// All three arguments are ignored here, unlike WebView2, whose options object keeps the
    /// browser arguments, language and target version.
    /// </summary>
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language, string targetCompatibleBrowserVersion) { }
  }

  public class CoreWebView2Environment
  {
    internal string UserDataFolder;

    /// <summary>
    /// The browser folder and options are ignored, and no installed runtime is looked for, unlike
    /// WebView2, which fails when it finds no runtime.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
    {
      Directory.CreateDirectory(userDataFolder);
      return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }
  }

  public class CoreWebView2Settings
  {
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    /// <summary>
    /// Status bar, zoom control and general autofill start false here, while WebView2 defaults them
    /// to true, and this stub never reads these four settings.
    /// </summary>
    public bool IsStatusBarEnabled { get; set; }
    public bool IsZoomControlEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
  }

  [Flags]
  public enum CoreWebView2BrowsingDataKinds { DiskCache = 1, CacheStorage = 2, ServiceWorkers = 4 }

  public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect, HostNameNotResolved, OperationCanceled }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs
  {
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NavigationCompletedEventArgs : EventArgs
  {
    public bool IsSuccess { get; internal set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
  {
    public string Uri { get; internal set; }
    public bool Handled { get; set; }
  }

  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
  {
    internal string Message;
    public string Source { get; internal set; }
    public string TryGetWebMessageAsString() { return Message; }
  }

  public class CoreWebView2Profile
  {
    internal string Cache;

    public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds kinds)
    {
      // Only DiskCache does anything, by deleting the cache folder; the other kinds are ignored,
      // whereas WebView2 clears each requested kind.
      if ((kinds & CoreWebView2BrowsingDataKinds.DiskCache) != 0 && Directory.Exists(Cache)) Directory.Delete(Cache, true);
      return Task.FromResult(0);
    }
  }

  public class CoreWebView2
  {
    // The browser objects a page sees, over the host functions that Load hands to each document's engine.
    const string Window = @"var window = this, __keys = [];
window.addEventListener = function (t, f) { if (t === 'keydown') __keys.push(f); };
window.chrome = { webview: { postMessage: function (m) { __post(String(m)); } } };
window.open = function (u) { __open(String(u)); };
var localStorage = { getItem: function (k) { return __get(String(k)); }, setItem: function (k, v) { __set(String(k), String(v)); }, removeItem: function (k) { __del(String(k)); } };
var location = { origin: __origin, get href() { return __href; }, set href(u) { __go(String(u)); } };
var document = { get title() { return __title; }, set title(t) { __title = String(t); __retitle(__title); },
  documentElement: { requestFullscreen: function () { __full(true); } }, exitFullscreen: function () { __full(false); } };
function __key(k) { var p = false, e = { key: k, preventDefault: function () { p = true; } }; __keys.forEach(function (f) { f(e); }); return p; }";

    readonly Control view;
    readonly SortedDictionary<int, string> scripts = new SortedDictionary<int, string>();
    /// <summary>
    /// Kept only in memory for this object's life, while WebView2 keeps localStorage in the user
    /// data folder across runs.
    /// </summary>
    readonly Dictionary<string, string> storage = new Dictionary<string, string>(); // "origin key" -> value
    Engine engine;
    int lastScript;
    Uri address;
    internal string Html;

    internal CoreWebView2(Control view, string userDataFolder)
    {
      this.view = view;
      Profile = new CoreWebView2Profile { Cache = Path.Combine(userDataFolder, "Cache") };
    }

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public CoreWebView2Profile Profile { get; }
    public string DocumentTitle { get; private set; }
    public bool ContainsFullScreenElement { get; private set; }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<object> DocumentTitleChanged;
    public event EventHandler<object> ContainsFullScreenElementChanged;

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
      scripts[++lastScript] = javaScript;
      return Task.FromResult(lastScript.ToString());
    }

    public void RemoveScriptToExecuteOnDocumentCreated(string id) { scripts.Remove(int.Parse(id)); }

    public void Navigate(string uri)
    {
      var u = new Uri(uri);
      Later(() => Load(u, null));
    }

    public void NavigateToString(string htmlContent) { Later(() => Load(null, htmlContent)); }

    internal void Reload()
    {
      if (address != null) Navigate(address.AbsoluteUri);
      else NavigateToString(Html);
    }

    // Hands the page a key press; true when one of its listeners called preventDefault().
    internal bool Key(string key)
    {
      try { return engine != null && engine.Invoke("__key", key).AsBoolean(); }
      catch (Exception ex) { Console.Error.WriteLine(ex.Message); return false; }
    }

    void Later(Action work) { view.BeginInvoke(work); }

    async void Load(Uri uri, string html)
    {
      if (uri != null)
      {
        var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri.AbsoluteUri };
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel)
        {
          Completed(CoreWebView2WebErrorStatus.OperationCanceled);
          return;
        }
        // A cached page is reused until the cache is cleared, whatever the HTTP caching headers
        // say, unlike a real browser cache.
        string cached = Path.Combine(Profile.Cache, Uri.EscapeDataString(uri.AbsoluteUri));
        try
        {
          if (File.Exists(cached)) html = File.ReadAllText(cached);
          else
          {
            using (var wc = new WebClient { Encoding = Encoding.UTF8 }) html = await wc.DownloadStringTaskAsync(uri);
            Directory.CreateDirectory(Profile.Cache);
            File.WriteAllText(cached, html);
          }
        }
        catch (WebException ex)
        {
          Completed(ex.Status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved
            : ex.Status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect
            : ex.Status == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout : CoreWebView2WebErrorStatus.Unknown);
          return;
        }
      }
      address = uri;
      Html = html;
      // Nothing is rendered: the page's text, with tags stripped, becomes the control's Text.
      string body = Regex.Replace(html, @"(?is)<(head|script|style)\b.*?</\1\s*>", "");
      body = Regex.Replace(body, @"(?i)<(br|/p|/h\d|/div|/li)\b[^>]*>", "\n");
      body = WebUtility.HtmlDecode(Regex.Replace(body, "<[^>]*>", ""));
      view.Text = Regex.Replace(Regex.Replace(body, @"[ \t\r]+", " "), @"\s*\n\s*", "\n").Trim();
      SetTitle(WebUtility.HtmlDecode(Regex.Match(html, @"(?is)<title>(.*?)</title>").Groups[1].Value.Trim()));

      string origin = uri == null ? "null" : uri.GetLeftPart(UriPartial.Authority), href = uri == null ? "about:blank" : uri.AbsoluteUri;
      engine = new Engine();
      engine.SetValue("__origin", origin);
      engine.SetValue("__href", href);
      engine.SetValue("__title", DocumentTitle);
      engine.SetValue("__retitle", new Action<string>(SetTitle));
      engine.SetValue("__get", new Func<string, string>(k => storage.ContainsKey(origin + " " + k) ? storage[origin + " " + k] : null));
      engine.SetValue("__set", new Action<string, string>((k, v) => storage[origin + " " + k] = v));
      engine.SetValue("__del", new Action<string>(k => storage.Remove(origin + " " + k)));
      engine.SetValue("atob", new Func<string, string>(s => Encoding.GetEncoding(28591).GetString(Convert.FromBase64String(s))));
      engine.SetValue("__full", new Action<bool>(SetFullscreen));
      engine.SetValue("__post", new Action<string>(m => Later(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Message = m, Source = href }))));
      engine.SetValue("__open", new Action<string>(u => Later(() => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = Resolve(u) }))));
      engine.SetValue("__go", new Action<string>(u => Navigate(Resolve(u))));
      Run(Window);
      foreach (string script in scripts.Values) Run(script);
      // Only inline script text runs; a script tag with a src gets nothing downloaded, unlike a
      // browser.
      foreach (Match m in Regex.Matches(html, @"(?is)<script\b[^>]*>(.*?)</script\s*>")) Run(m.Groups[1].Value);
      Completed(null);
    }

    void Run(string script)
    {
      try { engine.Execute(script); }
      catch (Exception ex) { Console.Error.WriteLine("Script error: " + ex.Message); }
    }

    string Resolve(string uri) { return address == null ? new Uri(uri).AbsoluteUri : new Uri(address, uri).AbsoluteUri; }

    void Completed(CoreWebView2WebErrorStatus? error)
    {
      NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = error == null, WebErrorStatus = error ?? CoreWebView2WebErrorStatus.Unknown });
    }

    void SetTitle(string title)
    {
      if (title == DocumentTitle) return;
      DocumentTitle = title;
      DocumentTitleChanged?.Invoke(this, null);
    }

    void SetFullscreen(bool on)
    {
      if (on == ContainsFullScreenElement) return;
      ContainsFullScreenElement = on;
      ContainsFullScreenElementChanged?.Invoke(this, null);
    }
  }
}
