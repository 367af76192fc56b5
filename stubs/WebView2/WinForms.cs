// Stand-in for the WebView2 WinForms control, which hosts a browser that exists only on Windows: it shows the
// current document's text, hands key presses to the page and keeps the browser's own keys and menu.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
  public class WebView2 : Control
  {
    public WebView2()
    {
      SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
      ForeColor = Color.Gainsboro;
      Font = new Font(FontFamily.GenericSansSerif, 13);
    }

    public CoreWebView2 CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor
    {
      get { return BackColor; }
      set { BackColor = value; }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
      CoreWebView2 = new CoreWebView2(this, environment.UserDataFolder);
      return Task.FromResult(0);
    }

    protected override bool IsInputKey(Keys keyData) { return true; }

    protected override void OnKeyDown(KeyEventArgs e)
    {
      base.OnKeyDown(e);
      if (CoreWebView2 == null) return;
      Keys k = e.KeyCode;
      // Named as browsers name them: a letter as typed, F11 and the like by name.
      string key = k >= Keys.A && k <= Keys.Z ? ((char)(k + (e.Shift ? 0 : 32))).ToString() : k.ToString();
      if (CoreWebView2.Key(key)) return;
      if (k == Keys.F5 && CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled) CoreWebView2.Reload();
      if (k == Keys.F12 && CoreWebView2.Settings.AreDevToolsEnabled)
      {
        var tools = new Form { Text = "DevTools", Size = new Size(800, 600) };
        tools.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = CoreWebView2.Html });
        tools.Show();
      }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);
      Focus();
      if (e.Button == MouseButtons.Right && CoreWebView2 != null && CoreWebView2.Settings.AreDefaultContextMenusEnabled)
      {
        new ContextMenu(new[] { new MenuItem("Reload", delegate { CoreWebView2.Reload(); }) }).Show(this, e.Location);
      }
    }

    protected override void OnTextChanged(System.EventArgs e)
    {
      base.OnTextChanged(e);
      Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
  }
}
