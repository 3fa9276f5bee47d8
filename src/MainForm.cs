/*
 * Creates the borderless launcher window, fills it with a WebBrowser showing HTML read from
 * embedded resources, and gives the page a Bridge for script calls. Since the form has no system
 * border, WndProc answers hit-test messages itself so the edges and corners still resize the
 * window.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Reflection;

// Borderless window that hosts the WebBrowser control and points it at our UI.
public class MainForm : Form
{
    public MainForm()
    {
        Text = "JaldaVia";
        FormBorderStyle = FormBorderStyle.None;          // our own custom chrome
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1060, 660);
        MinimumSize = new Size(720, 480);
        this.Padding = new Padding(4);                   // resize-handle border
        BackColor = Color.FromArgb(10, 7, 24);

        WebBrowser wb = new WebBrowser();
        wb.Dock = DockStyle.Fill;
        wb.ScrollBarsEnabled = false;
        wb.IsWebBrowserContextMenuEnabled = false;
        wb.WebBrowserShortcutsEnabled = false;
        wb.AllowWebBrowserDrop = false;
        wb.ScriptErrorsSuppressed = true;
        // The Bridge gets this form so it can own dialogs, minimize and start drags.
        wb.ObjectForScripting = new Bridge(this);        // exposes `window.external.*`
        wb.DocumentText = LoadHtml();                    // embedded HTML (no external file)
        Controls.Add(wb);
    }

    // edge/corner resize for a borderless window (client hit-test)
    protected override void WndProc(ref Message m)
    {
        const int WM_NCHITTEST=0x84, HTLEFT=10, HTRIGHT=11, HTTOP=12, HTTOPLEFT=13, HTTOPRIGHT=14,
                  HTBOTTOM=15, HTBOTTOMLEFT=16, HTBOTTOMRIGHT=17;
        if (m.Msg==WM_NCHITTEST){
            // Default processing runs first; its result stands unless the point lies within b
            // pixels of an edge.
            base.WndProc(ref m);
            // LParam packs screen coordinates as two signed 16-bit halves; the short casts keep
            // negative values on monitors left of or above the primary one.
            int xy=unchecked((int)m.LParam.ToInt64()); Point p=PointToClient(new Point((short)(xy & 0xFFFF),(short)((xy>>16)&0xFFFF))); const int b=6;
            int w=ClientSize.Width, h=ClientSize.Height;
            bool L=p.X<=b, R=p.X>=w-b, T=p.Y<=b, B=p.Y>=h-b;
            // Corners are tested before edges, so a point near both the top and left edges gets
            // HTTOPLEFT.
            if(T&&L)m.Result=(IntPtr)HTTOPLEFT; else if(T&&R)m.Result=(IntPtr)HTTOPRIGHT;
            else if(B&&L)m.Result=(IntPtr)HTBOTTOMLEFT; else if(B&&R)m.Result=(IntPtr)HTBOTTOMRIGHT;
            else if(L)m.Result=(IntPtr)HTLEFT; else if(R)m.Result=(IntPtr)HTRIGHT;
            else if(T)m.Result=(IntPtr)HTTOP; else if(B)m.Result=(IntPtr)HTBOTTOM;
        } else base.WndProc(ref m);
    }

    // Load ui.html from the embedded resources and inline the logo.
    static string LoadHtml()
    {
        // A missing ui.html makes the StreamReader throw and returns the error page; a missing
        // logo only leaves {{LOGO}} empty.
        try {
            Assembly asm = Assembly.GetExecutingAssembly();
            string html;
            using (Stream s = asm.GetManifestResourceStream("ui.html"))
            using (StreamReader sr = new StreamReader(s)) html = sr.ReadToEnd();
            string logoUrl = "";
            using (Stream s = asm.GetManifestResourceStream("logo.png")) {
                if (s != null) {
                    MemoryStream ms = new MemoryStream(); s.CopyTo(ms);
                    logoUrl = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
            return html.Replace("{{LOGO}}", logoUrl); // logo as a data URI
        } catch (Exception ex) {
            return "<html><body style='background:#111;color:#f88;font-family:sans-serif;padding:20px'>"
                 + "UI load error: " + ex.Message + "</body></html>";
        }
    }
}
