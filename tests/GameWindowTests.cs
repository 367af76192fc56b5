using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace MercCity
{
  public class GameWindowTests
  {
    /// <summary>
    /// Latest advertises launcher 1.1 and a download path; the update tests expect the window to
    /// set it against its own 1.0.2.
    /// </summary>
    const string SignedOut = "Merc City - signed out", Latest = "{\"launcher\": \"1.1\", \"download\": \"/desktop/MercCity.zip\"}";
    readonly string data = Path.Combine(Path.GetTempPath(), "MercCityTest-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void GamePageLoadsWithItsTitle()
    {
      var w = Open(new Site());
      WaitTitle(w, SignedOut);
      Assert.Contains("S signs in", On(w, () => Web(w).Text));
    }

    [Fact]
    public void NewGameVersionClearsTheCachedPage()
    {
      // Site takes its pages as path and content pairs.
      var site = new Site("/changelog.json", "{\"version\": \"1\"}", "/play/index.html", "<title>old</title>");
      WaitTitle(Open(site), "old").Close();
      Assert.Equal("1", File.ReadAllText(Path.Combine(data, "game-version.txt")));
      // The page changes on the server, but while the changelog still reports version 1 the second
      // window still shows the cached old title; only once it reports 2 does the third window show
      // the new page.
      site.Set("/play/index.html", "<title>new</title>");
      WaitTitle(Open(site), "old").Close();
      site.Set("/changelog.json", "{\"version\": \"2\"}");
      WaitTitle(Open(site), "new");
    }

    [Fact]
    public void NewerLauncherIsOfferedAndNoLoadsTheGame()
    {
      var w = Open(new Site("/desktop/latest.json", Latest));
      Answer(w, "(1.1, you have 1.0.2)", "No");
      WaitTitle(w, SignedOut);
    }

    [Fact]
    public void UpdateWithoutMercCityExeWarnsAndLoadsTheGame()
    {
      var zip = new MemoryStream();
      // An archive holding only readme.txt and no MercCity.exe.
      using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true)) archive.CreateEntry("readme.txt");
      var site = new Site("/desktop/latest.json", Latest);
      site.Pages["/desktop/MercCity.zip"] = zip.ToArray();
      var w = Open(site);
      Answer(w, "Update now?", "Yes");
      Answer(w, "didn't contain MercCity.exe", "OK");
      WaitTitle(w, SignedOut);
    }

    [Fact]
    public void MissingWebView2ShowsTheErrorAndCloses()
    {
      Directory.CreateDirectory(data);
      // A plain file named WebView2 in the data folder; the test then expects the missing-runtime
      // message and the window to close.
      File.WriteAllText(Path.Combine(data, "WebView2"), "");
      var w = Open(new Site());
      Answer(w, "needs the Microsoft Edge WebView2 Runtime", "OK");
      Until(() => w.IsDisposed);
    }

    [Fact]
    public void PageGetsAppVersionAndTheKeptSignIn()
    {
      Directory.CreateDirectory(data);
      File.WriteAllText(Path.Combine(data, "auth.json"), "{\"name\":\"Ann\"}");
      // Signs out in the app only, so the page's storage still holds the sign-in on the next load.
      var w = Open(new Site("/play/index.html", "<script>document.title = window.MERC_DESKTOP + ' ' + localStorage.getItem('merc_auth');" +
        " addEventListener('keydown', function () { chrome.webview.postMessage('auth:null'); location.href = location.href; });</script>"));
      // The title shows that the page saw MERC_DESKTOP as 1.0.2 and merc_auth holding what
      // auth.json held.
      WaitTitle(w, "1.0.2 {\"name\":\"Ann\"}");
      Press(w, Keys.O);
      WaitTitle(w, "1.0.2 null");
      Assert.Equal("", File.ReadAllText(Path.Combine(data, "auth.json")));
    }

    [Fact]
    public void SignInMessagesAreKeptOnlyWhenValid()
    {
      var w = Open(new Site("/play/index.html", "<title>ready</title><script>addEventListener('keydown', function () { var post = chrome.webview.postMessage;" +
        " post('auth:{\"name\":\"Bo\"}'); post('auth:nope'); post('auth:{' + Array(8191).join('x') + '}'); location.href = '/done.html'; });</script>",
        "/done.html", "<title>done</title>"));
      WaitTitle(w, "ready");
      Press(w, Keys.A);
      WaitTitle(w, "done");
      // Only Bo's sign-in is stored: 'nope' and the oversized brace-wrapped string (8190 x's
      // between the braces) leave it as it was.
      Assert.Equal("{\"name\":\"Bo\"}", File.ReadAllText(Path.Combine(data, "auth.json")));
    }

    [Fact]
    public void PagesOfAnotherOriginNeitherGetNorChangeTheSignIn()
    {
      Directory.CreateDirectory(data);
      File.WriteAllText(Path.Combine(data, "auth.json"), "{\"name\":\"Ann\"}");
      var other = new Site("/game.html", "<title>website</title>");
      // Both sites serve the same stub files, so the start page is the signed-out game page, but
      // from another port; after S the window ends on that site's own website page, and the kept
      // sign-in must stay as written.
      var w = WaitTitle(Open(new Site(), url: other.Url + "/play/index.html"), SignedOut);
      Press(w, Keys.S);
      WaitTitle(w, "website");
      Assert.Equal("{\"name\":\"Ann\"}", File.ReadAllText(Path.Combine(data, "auth.json")));
    }

    [Fact]
    public void FullscreenFollowsThePageAndF11()
    {
      var w = WaitTitle(Open(new Site()), SignedOut);
      var normal = On(w, () => w.Bounds);
      foreach (Keys key in new[] { Keys.F, Keys.F11 })
      {
        Press(w, key);
        // Fullscreen means borderless and covering the screen; the second press must restore a
        // sizable border and the exact bounds taken before.
        Until(() => On(w, () => w.FormBorderStyle == FormBorderStyle.None && w.Bounds == Screen.FromControl(w).Bounds));
        Press(w, key);
        Until(() => On(w, () => w.FormBorderStyle == FormBorderStyle.Sizable && w.Bounds == normal));
      }
    }

    [Fact]
    public void GameHtmlOfTheSiteLandsInTheGameFolder()
    {
      var site = new Site("/game.html", "<title>website</title>");
      var w = WaitTitle(Open(site), SignedOut);
      Press(w, Keys.S);
      WaitTitle(w, "Merc City - signed in as Player1");
      Assert.DoesNotContain("Couldn't reach", On(w, () => Web(w).Text));
      // The start address of another origin (another port) is left alone.
      WaitTitle(Open(new Site(), url: site.Url + "/game.html"), "website");
    }

    [Fact]
    public void UnreachableSiteShowsTheOfflinePage()
    {
      var site = new Site();
      // Closing the listener before the window opens makes the port refuse connections, which the
      // offline page must report as CannotConnect.
      site.Dispose();
      var w = Open(site);
      Until(() => On(w, () => Web(w).Text).Contains("Couldn't reach the game (CannotConnect)"));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void DevFlagSwitchesTheBrowserTools(bool dev)
    {
      var w = WaitTitle(Open(new Site(), dev), SignedOut);
      var s = On(w, () => Web(w).CoreWebView2.Settings);
      // The dev flag must switch all three settings together, on or off.
      Assert.Equal(new[] { dev, dev, dev }, new[] { s.AreDevToolsEnabled, s.AreDefaultContextMenusEnabled, s.AreBrowserAcceleratorKeysEnabled });
    }

    // Mono's Windows Forms serves one UI thread at a time: every window of the tests runs on this one.
    static Control ui;

    // A GameWindow made as Program makes it.
    GameWindow Open(Site site, bool dev = false, string url = null)
    {
      if (ui == null)
      {
        var made = new ManualResetEventSlim();
        // Reading Handle creates the control's window on this thread, and made is set only after
        // that, so Open never invokes before the handle exists; Application.Run then keeps the
        // message loop going for every window.
        var thread = new Thread(() => { ui = new Control(); ui.Handle.ToString(); made.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        made.Wait();
      }
      // The window is made and shown on the UI thread so that it joins that thread's message loop.
      return On(ui, () => { var w = new GameWindow(site.Url, dev, url, data); w.Show(); return w; });
    }

    /// <summary>
    /// Runs read on the control's thread, blocking until it returns, and casts its result.
    /// </summary>
    static T On<T>(Control c, Func<T> read) { return (T)c.Invoke(read); }

    static WebView2 Web(Form w) { return w.Controls.OfType<WebView2>().First(); }

    static void Until(Func<bool> done)
    {
      // done is checked from the test thread every 50 ms; the assertion fails the test with "timed
      // out" once 20 seconds have passed.
      for (var time = Stopwatch.StartNew(); !done(); Thread.Sleep(50)) Assert.True(time.Elapsed.TotalSeconds < 20, "timed out");
    }

    static GameWindow WaitTitle(GameWindow w, string title)
    {
      Until(() => On(w, () => w.Text) == title);
      return w;
    }

    static void Press(Form w, Keys key)
    {
      // OnKeyDown is protected, so it is reached by reflection; the virtual call lands in
      // WebView2's override, on the UI thread, with no real key message involved.
      var onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
      w.Invoke(new Action(() => onKeyDown.Invoke(Web(w), new object[] { new KeyEventArgs(key) })));
    }

    // Clicks the button of the message box whose text holds these words (Mono's box keeps its text in msgbox_text).
    static void Answer(Form w, string words, string button)
    {
      var text = typeof(MessageBox).Assembly.GetType("System.Windows.Forms.MessageBox+MessageBoxForm").GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
      Button found = null;
      // Looks across every open form of Mono's message box type, polling until a box with these
      // words shows a button with this text.
      Until(() => (found = On(w, () => Application.OpenForms.Cast<Form>().Where(f => f.GetType() == text.DeclaringType && ((string)text.GetValue(f)).Contains(words))
        .SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(b => b.Text == button))) != null);
      w.Invoke(new Action(found.PerformClick));
    }

    // The site stand-in's files served on 127.0.0.1, with the test's own pages over them.
    class Site : IDisposable
    {
      /// <summary>
      /// Resolved from the test binaries' folder.
      /// </summary>
      static readonly string Files = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/site");
      readonly HttpListener listener = new HttpListener();
      public readonly Dictionary<string, byte[]> Pages = new Dictionary<string, byte[]>();
      public readonly string Url;

      public Site(params string[] pages)
      {
        // Port 0 makes the system pick a free port; it is released again so the HttpListener can
        // take it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // An odd number of arguments throws here, since each path needs its content.
        for (int i = 0; i < pages.Length; i += 2) Set(pages[i], pages[i + 1]);
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
      }

      public void Set(string path, string page) { Pages[path] = Encoding.UTF8.GetBytes(page); }

      void Serve()
      {
        // Each request's response is closed before the next is awaited; once the listener is
        // closed, GetContext throws and the thread ends.
        for (HttpListenerContext c; listener.IsListening; c.Response.Close())
        {
          try { c = listener.GetContext(); } catch (Exception) { return; }
          string path = c.Request.Url.AbsolutePath, file = Path.Combine(Files, path.TrimStart('/'));
          byte[] body;
          // The test's own pages win over the files; a path found in neither gets 404.
          if (!Pages.TryGetValue(path, out body) && File.Exists(file)) body = File.ReadAllBytes(file);
          if (body == null) c.Response.StatusCode = 404;
          else c.Response.OutputStream.Write(body, 0, body.Length);
        }
      }

      public void Dispose() { listener.Close(); }
    }
  }
}
