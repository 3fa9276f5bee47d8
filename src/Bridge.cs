/*
 * Exposes a COM-visible object to the hosted page so its script can manage client paths, fetch
 * news and server status, log in, remember credentials, publish and sync addon packs, and launch
 * games. Each realm's executable path lives in a key=value file under the user's roaming
 * application data folder, which every change reads and rewrites whole; Resolve falls back to a
 * WoW.exe inside the launcher root. Play resolves the client, then runs SyncAddons, WriteRealmlist
 * and SetAccount in that order before starting the process. Most methods swallow exceptions and
 * return empty, false or a message string. SettingsForm edits the same paths in a dialog built
 * from REALMS.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Net;
using System.Security.Cryptography;

// Bridge = the C# object the page reaches via `external`.
// Every public method here is callable from the HTML (JS properties casing is normalized).
[ComVisible(true)]
public class Bridge
{
    // the game's web server; JALDAVIA_SERVER points the launcher at another one
    static string BASEURL { get { return Environment.GetEnvironmentVariable("JALDAVIA_SERVER") ?? "https://gameroom.example/gameroom/"; } }
    /// <summary>
    /// Parent of the executable's folder, computed once; it is both the default realm location and
    /// the file picker's start folder.
    /// </summary>
    string root;
    /// <summary>
    /// Hosting window: it owns the dialogs and is the target of Minimize and Drag.
    /// </summary>
    Form frm;

    // { display name, url subfolder, default login port }
    public static readonly string[][] REALMS = new string[][] {
        new string[]{ "Vanilla 1.12.1",        "WoWVanilla26", "3724" },
        new string[]{ "WotLK 3.3.5a",          "WoW335",       "3728" },
        new string[]{ "Cataclysm 4.3.4",       "WoWCata434",   "3727" },
        new string[]{ "Mists of Pandaria 5.4.8","WoWMOP26",     "3726" },
        new string[]{ "Legion 7.3.5",          "WoWLegion",    "3729" }
    };

    /// <summary>
    /// Win32 imports: Drag uses the first two to hand a mouse press to the system move loop, and
    /// ForceForeground uses the rest to raise the game window.
    /// </summary>
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern int SendMessage(IntPtr h, int msg, int wp, int lp);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int n);
    [DllImport("user32.dll")] static extern bool BringWindowToTop(IntPtr h);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] static extern bool AttachThreadInput(uint a, uint b, bool attach);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();

    /// <summary>
    /// An executable at C:\Games\Room\bin\app.exe gives root C:\Games\Room.
    /// </summary>
    public Bridge(Form f)
    {
        frm = f;
        string dir = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
        root = System.IO.Path.GetDirectoryName(dir); // Gameroom/
    }

    // ----- path management -----
    public string Root() { return root; }

    /// <summary>
    /// Creates the JaldaVia folder on demand, so every call can touch the disk; LoadPaths and
    /// SavePaths call it each time rather than caching the path.
    /// </summary>
    string PathsFile()
    {
        string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JaldaVia");
        if (!System.IO.Directory.Exists(folder)) System.IO.Directory.CreateDirectory(folder);
        return System.IO.Path.Combine(folder, "paths.dat");
    }
    /// <summary>
    /// Splits each line at its first '=', so a value may itself contain '='. Lines with no '=' or
    /// starting with '=' are skipped, a later duplicate key wins, and a read failure leaves the map
    /// empty.
    /// </summary>
    Dictionary<string,string> LoadPaths()
    {
        Dictionary<string,string> m = new Dictionary<string,string>();
        try {
            if (System.IO.File.Exists(PathsFile())) {
                string[] lines = System.IO.File.ReadAllLines(PathsFile());
                for (int i=0;i<lines.Length;i++) {
                    string ln = lines[i];
                    int eq = ln.IndexOf('=');
                    if (eq > 0) m[ln.Substring(0,eq)] = ln.Substring(eq+1);
                }
            }
        } catch {}
        return m;
    }
    /// <summary>
    /// Rewrites the whole file from the map; a failure is dropped silently, so the change simply
    /// does not persist.
    /// </summary>
    void SavePaths(Dictionary<string,string> m)
    {
        try {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (KeyValuePair<string,string> kv in m) sb.AppendLine(kv.Key+"="+kv.Value);
            System.IO.File.WriteAllText(PathsFile(), sb.ToString());
        } catch {}
    }
    // Returns the saved WoW.exe path for a realm subfolder (empty if unknown).
    public string Resolve(string sub)
    {
        // A saved path is used only while the file still exists; a stale entry falls through to
        // the default, e.g. sub WoW335 gives root\WoW335\WoW.exe.
        Dictionary<string,string> m = LoadPaths();
        if (m.ContainsKey(sub) && System.IO.File.Exists(m[sub])) return m[sub];
        // fall back to the default: WoW.exe in the realm's folder next to the launcher
        return System.IO.Path.Combine(System.IO.Path.Combine(root, sub), "WoW.exe");
    }
    /// <summary>
    /// True for a valid saved path or an existing default; the catch covers realm names that make
    /// path building throw.
    /// </summary>
    public bool Installed(string sub)
    {
        try { return System.IO.File.Exists(Resolve(sub)); } catch { return false; }
    }
    // Opens the file picker for a realm; returns the chosen path (or "").
    public string SetPath(string sub)
    {
        // Stays empty unless the user confirms a file, so cancel or an error returns ""; a chosen
        // file is persisted at once through SetPathValue.
        string result = "";
        try {
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Title = "Select WoW.exe for " + sub;
                dlg.Filter = "WoW client (Wow.exe;Wow-64.exe)|Wow.exe;Wow-64.exe;WoW.exe|Executables (*.exe)|*.exe|All files (*.*)|*.*";
                dlg.CheckFileExists = true;
                dlg.RestoreDirectory = true;
                // A missing or unreadable root just leaves the dialog's default start folder.
                try { if (root != null && Directory.Exists(root)) dlg.InitialDirectory = root; } catch {}
                // Passing the launcher window as owner keeps the picker modal to it.
                DialogResult dr = (frm != null) ? dlg.ShowDialog(frm) : dlg.ShowDialog();
                if (dr == DialogResult.OK && !string.IsNullOrEmpty(dlg.FileName)) {
                    result = dlg.FileName;
                    SetPathValue(sub, result);
                }
            }
        } catch (Exception ex) {
            try { MessageBox.Show("Path picker error:\n" + ex.Message, "JaldaVia"); } catch {}
        }
        return result;
    }
    /// <summary>
    /// Empty input is ignored, so this can never clear a saved path; whitespace and quotes are
    /// stripped, so a pasted "C:\x\WoW.exe" is stored as C:\x\WoW.exe. Callers check that the file
    /// exists.
    /// </summary>
    public void SetPathValue(string sub, string path)
    {
        try {
            if (string.IsNullOrEmpty(path)) return;
            Dictionary<string,string> m = LoadPaths();
            m[sub] = path.Trim().Trim('"');
            SavePaths(m);
        } catch {}
    }
    /// <summary>
    /// Blocks the calling script until the dialog closes; the dialog saves through this same
    /// Bridge.
    /// </summary>
    public void OpenSettings()
    {
        try { using (SettingsForm f = new SettingsForm(this)) { f.ShowDialog(frm); } }
        catch (Exception ex) { try { MessageBox.Show("Settings error:\n" + ex.Message, "JaldaVia"); } catch {} }
    }

    // ----- data -----
    // latest news JSON: [{date,html,image,link},...] most recent first (managed from admin)
    public string News()
    {
        // Any network or decode failure returns the literal "[]", so the page gets an empty array
        // instead of an exception.
        try {
            using (WebClient wc = new WebClient()) { return wc.DownloadString(BASEURL + "launcher/news.json"); }
        } catch { return "[]"; }
    }
    // per-game news (wow | fire | dino), falls back to the WoW feed, else empty
    public string GameNews(string key)
    {
        // The key becomes part of the file name, e.g. fire requests launcher/news_fire.json.
        try {
            using (WebClient wc = new WebClient()) { return wc.DownloadString(BASEURL + "launcher/news_" + key + ".json"); }
        } catch {
            // Only the wow key falls back to the general news.json feed; other keys, or a second
            // failure, give "[]".
            if (key == "wow") {
                try { using (WebClient wc = new WebClient()) { return wc.DownloadString(BASEURL + "launcher/news.json"); } } catch {}
            }
            return "[]";
        }
    }
    // ----- Steam -----
    bool SteamRunning()
    {
        // Either the main client or its web helper process counts as running; a failure to
        // enumerate processes counts as not running.
        try {
            if (System.Diagnostics.Process.GetProcessesByName("steam").Length > 0) return true;
            if (System.Diagnostics.Process.GetProcessesByName("steamwebhelper").Length > 0) return true;
        } catch {}
        return false;
    }
    public string PlaySteam(int appid, string gameName)
    {
        if (!SteamRunning()) return "Please open Steam first, then click Play again to launch " + gameName + ".";
        try {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("steam://rungameid/" + appid){ UseShellExecute=true });
            return gameName + " is launching through Steam. Once it opens, connect to the server address shown above.";
        } catch (Exception ex) {
            return "Couldn't launch " + gameName + " via Steam (" + ex.Message + "). Make sure Steam is open.";
        }
    }

    // force-sync every configured WoW client right now (delete stamp + pull addon pack)
    public string SyncNow()
    {
        // Clients with no existing WoW.exe are skipped, so "Synced 0 client(s)." can also mean
        // none is configured.
        int done = 0;
        try {
            foreach (string[] realm in REALMS) {
                string exe = Resolve(realm[1]);
                if (!System.IO.File.Exists(exe)) continue;
                string d = System.IO.Path.GetDirectoryName(exe);
                // With the stamp gone, SyncAddons reads an empty local version, so any non-empty
                // server version differs and the pack downloads again.
                try { System.IO.File.Delete(System.IO.Path.Combine(d, ".gd_addons_ver")); } catch {}
                SyncAddons(d, realm[1]);
                if (System.IO.File.Exists(System.IO.Path.Combine(d, ".gd_addons_ver"))) done++; // the stamp comes back only when the pack was pulled
            }
        } catch {}
        return "Synced " + done + " client(s).";
    }

    // ----- admin publish (only on the admin PC: admin.key present) -----
    string AdminKeyPath()
    {
        // Unlike PathsFile and CredPath, this does not create the folder, since the key file is
        // only read.
        return System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JaldaVia"), "admin.key");
    }
    public bool IsAdmin()
    {
        // A key file holding only whitespace counts as absent.
        try { return System.IO.File.Exists(AdminKeyPath()) && System.IO.File.ReadAllText(AdminKeyPath()).Trim().Length > 0; } catch { return false; }
    }
    // zip each realm's client addon packs (Smokey + GD_*) and upload so every player gets them
    public string Publish()
    {
        if (!IsAdmin()) return "This launcher isn't set up to publish.";
        string key;
        // The key is read again here, so a read failure after IsAdmin passed ends with this
        // message.
        try { key = System.IO.File.ReadAllText(AdminKeyPath()).Trim(); } catch { return "Can't read admin key."; }
        // ok counts realms whose upload the server accepted; log gathers an OK, FAIL or err tag
        // per realm for the returned text.
        int ok = 0; System.Text.StringBuilder log = new System.Text.StringBuilder();
        foreach (string[] realm in REALMS) {
            string exe = Resolve(realm[1]);
            if (!System.IO.File.Exists(exe)) continue;
            string addons = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(exe), "Interface"), "AddOns");
            if (!System.IO.Directory.Exists(addons)) continue;
            List<string> packs = new List<string>();
            foreach (string d in System.IO.Directory.GetDirectories(addons)) {
                string name = System.IO.Path.GetFileName(d);
                // Only folders named exactly Smokey or starting with GD_ (case-sensitive) become
                // part of the pack.
                if (name == "Smokey" || name.StartsWith("GD_")) packs.Add(d);
            }
            if (packs.Count == 0) continue;
            // One temp zip per realm; it is deleted first because ZipFile.Open in Create mode
            // fails when the file already exists.
            string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gdpub_"+realm[1]+".zip");
            try {
                if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp);
                using (System.IO.Compression.ZipArchive z = System.IO.Compression.ZipFile.Open(tmp, System.IO.Compression.ZipArchiveMode.Create)) {
                    foreach (string d in packs) {
                        string name = System.IO.Path.GetFileName(d);
                        // Entry names are the pack folder plus the relative path with forward
                        // slashes, e.g. AddOns\GD_Core\media\a.tga becomes GD_Core/media/a.tga,
                        // which SyncAddons extracts directly under AddOns.
                        foreach (string file in System.IO.Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                            z.CreateEntryFromFile(file, name + "/" + file.Substring(d.Length + 1).Replace('\\', '/'));
                    }
                }
                using (WebClient wc = new WebClient()) {
                    // The escaped key and the realm subfolder travel as query parameters, and the
                    // zip is sent as a multipart file upload.
                    byte[] resp = wc.UploadFile(BASEURL + "publish.php?key=" + Uri.EscapeDataString(key) + "&sub=" + realm[1], "POST", tmp);
                    string r = System.Text.Encoding.UTF8.GetString(resp);
                    // Success is a substring match, so the reply must contain "ok":true with no
                    // space after the colon.
                    if (r.IndexOf("\"ok\":true") >= 0) { ok++; log.Append(realm[1]+" OK  "); } else log.Append(realm[1]+" FAIL  ");
                }
            } catch (Exception) { log.Append(realm[1]+" err  "); }
        }
        return ok > 0 ? "Published " + ok + " pack(s) — players auto-pull next launch.  " + log : "Nothing published.  " + log;
    }

    /// <summary>
    /// Returns the server's status text unchanged, or "{}" on any failure.
    /// </summary>
    public string Status()
    {
        try {
            using (WebClient wc = new WebClient()) { return wc.DownloadString(BASEURL + "api_status.php"); }
        } catch { return "{}"; }
    }

    // ----- auth -----
    public bool Login(string u, string p)
    {
        // Posts u and p as form fields; any network error counts as a failed login.
        try {
            using (WebClient wc = new WebClient()) {
                System.Collections.Specialized.NameValueCollection f = new System.Collections.Specialized.NameValueCollection();
                f.Add("u", u); f.Add("p", p);
                byte[] resp = wc.UploadValues(BASEURL + "api_login.php", f);
                // Spaces are removed before the check, so both "ok":true and "ok": true mean
                // success.
                string body = System.Text.Encoding.UTF8.GetString(resp).Replace(" ", "");
                return body.IndexOf("\"ok\":true") >= 0;
            }
        } catch { return false; }
    }

    // ----- remember me (DPAPI-encrypted to this Windows user, saved locally) -----
    string CredPath()
    {
        // Creates the folder on demand, like PathsFile.
        string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JaldaVia");
        if (!System.IO.Directory.Exists(folder)) System.IO.Directory.CreateDirectory(folder);
        return System.IO.Path.Combine(folder, "login.dat");
    }
    public void SaveCred(string u, string p)
    {
        try {
            // Only the password is encrypted, with DPAPI in CurrentUser scope, so only this
            // Windows account can decrypt it. The file holds the user name on the first line and
            // the Base64 ciphertext on the second.
            byte[] enc = System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(p), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            System.IO.File.WriteAllText(CredPath(), u + "\n" + Convert.ToBase64String(enc));
        } catch {}
    }
    public string LoadCred() // returns "user\npass" or ""
    {
        try {
            if (!System.IO.File.Exists(CredPath())) return "";
            // Fewer than two lines, bad Base64, or data protected for another account all end in
            // "". Trimming the second line tolerates a trailing \r.
            string[] l = System.IO.File.ReadAllText(CredPath()).Split('\n');
            if (l.Length < 2) return "";
            byte[] dec = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(l[1].Trim()), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return l[0].Trim() + "\n" + System.Text.Encoding.UTF8.GetString(dec);
        } catch { return ""; }
    }
    public void ClearCred() { try { if (System.IO.File.Exists(CredPath())) System.IO.File.Delete(CredPath()); } catch {} }

    // ----- window controls -----
    public void Quit() { try { Application.Exit(); } catch {} }
    public void Minimize() { try { frm.WindowState = FormWindowState.Minimized; } catch {} }
    public void Drag()      // called on mousedown of the top bar -> native window drag
    {
        // Releasing capture and sending WM_NCLBUTTONDOWN (0xA1) with HTCAPTION (2) makes Windows
        // run its own move loop, as if the title bar had been pressed.
        try { ReleaseCapture(); SendMessage(frm.Handle, 0xA1, 2, 0); } catch {}
    }

    // robust foreground-stealing (bypasses Windows' foreground-lock) so the game
    // window comes up in front even when launched from another desktop
    static void ForceForeground(IntPtr h)
    {
        try {
            // Attaching this thread's input to the foreground window's thread lets
            // SetForegroundWindow take effect. The attach is skipped when both are the same
            // thread, and it is undone afterward.
            uint pid; uint fgThread = GetWindowThreadProcessId(GetForegroundWindow(), out pid);
            uint myThread = GetCurrentThreadId();
            if (fgThread != myThread) AttachThreadInput(fgThread, myThread, true);
            ShowWindow(h, 9 /*SW_RESTORE*/);
            BringWindowToTop(h);
            SetForegroundWindow(h);
            if (fgThread != myThread) AttachThreadInput(fgThread, myThread, false);
        } catch {}
    }

    // ----- launch -----
    // sub = realm folder, port = login port, acct = account name written to Config.wtf, pass = typed into the client after delay ms
    public void Play(string sub, int port, string acct, string pass, int delay)
    {
        string exe = Resolve(sub);
        if (!System.IO.File.Exists(exe)) {
            // If no client is found, the user is asked to pick one; cancel or a missing file ends
            // the launch without a message.
            MessageBox.Show("First, point JaldaVia to this realm's WoW.exe (browse to the game folder).", "JaldaVia — locate client");
            exe = SetPath(sub);
            if (string.IsNullOrEmpty(exe) || !System.IO.File.Exists(exe)) return;
        }
        string dir = System.IO.Path.GetDirectoryName(exe);
        // keep the addon pack up to date, then point the client at the server.
        SyncAddons(dir, sub);
        // These edits run before the process starts, so the files are in place when the client
        // opens.
        WriteRealmlist(dir, port);
        SetAccount(dir, acct, port);
        System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(exe);
        psi.WorkingDirectory = dir;
        // Shell execute starts the exe as if it were opened from Explorer, with the client folder
        // as working directory.
        psi.UseShellExecute = true;
        try {
            // Start may return null under shell execute; then no password is typed. The background
            // thread keeps the form responsive during the sleep and never holds the process open,
            // and EscKeys makes characters such as + or { type literally.
            System.Diagnostics.Process proc = System.Diagnostics.Process.Start(psi);
            // sign in: after `delay` ms, off the window's thread, bring the client to the front and type the password
            if (!string.IsNullOrEmpty(pass) && proc != null)
                new System.Threading.Thread(delegate() { try { System.Threading.Thread.Sleep(delay); ForceForeground(proc.MainWindowHandle); SendKeys.SendWait(EscKeys(pass) + "{ENTER}"); } catch {} }) { IsBackground = true }.Start();
        } catch {
            // Only a failed start reaches here; errors in the typing thread are swallowed inside
            // it.
            MessageBox.Show("Could not launch:\n" + exe, "JaldaVia");
        }
    }

    // pull the realm's addon pack when the server's version stamp differs from the local one
    void SyncAddons(string clientDir, string sub)
    {
        // Fetches the small version text first and downloads the zip only when it differs from the
        // local stamp, e.g. server 7 against stamp 6. An empty server version means there is
        // nothing to sync, and no stamp is written.
        try {
            string verUrl = BASEURL + "launcher/addons_" + sub + ".ver";
            string zipUrl = BASEURL + "launcher/addons_" + sub + ".zip";
            string ver;
            using (WebClient wc = new WebClient()) { ver = wc.DownloadString(verUrl).Trim(); }
            if (string.IsNullOrEmpty(ver)) return;
            string stamp = System.IO.Path.Combine(clientDir, ".gd_addons_ver");
            string have = System.IO.File.Exists(stamp) ? System.IO.File.ReadAllText(stamp).Trim() : "";
            if (ver == have) return;
            string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gd_addons_" + sub + ".zip");
            using (WebClient wc = new WebClient()) { wc.DownloadFile(zipUrl, tmp); }
            string addons = System.IO.Path.Combine(System.IO.Path.Combine(clientDir, "Interface"), "AddOns");
            if (!System.IO.Directory.Exists(addons)) System.IO.Directory.CreateDirectory(addons);
            // remove the previous pack folders before extracting the new ones
            try {
                foreach (string d in System.IO.Directory.GetDirectories(addons)) {
                    string name = System.IO.Path.GetFileName(d);
                    // The match is case-insensitive, so a local gd_extra folder is removed too; a
                    // folder that fails to delete does not stop the others.
                    if (name.StartsWith("GD_", StringComparison.OrdinalIgnoreCase) || name.Equals("Smokey", StringComparison.OrdinalIgnoreCase)) {
                        try { System.IO.Directory.Delete(d, true); } catch {}
                    }
                }
            } catch {}
            string addonsFull = System.IO.Path.GetFullPath(addons);
            // The prefix ends with a separator, so a sibling such as AddOnsX cannot pass the
            // StartsWith check below.
            string addonsPrefix = addonsFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) ? addonsFull : addonsFull + System.IO.Path.DirectorySeparatorChar;
            using (System.IO.Compression.ZipArchive z = System.IO.Compression.ZipFile.OpenRead(tmp)) {
                foreach (System.IO.Compression.ZipArchiveEntry en in z.Entries) {
                    // Combine plus GetFullPath resolves .. segments and rooted names, so an entry
                    // like ../../x.dll resolves outside AddOns and is skipped.
                    string target = System.IO.Path.GetFullPath(System.IO.Path.Combine(addonsFull, en.FullName));
                    // only extract entries that land inside the AddOns folder
                    if (!target.StartsWith(addonsPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    // An entry with an empty Name is a directory record whose FullName ends in /,
                    // so only the folder is created.
                    if (string.IsNullOrEmpty(en.Name)) {
                        System.IO.Directory.CreateDirectory(target);
                    } else {
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                        // Existing files are overwritten.
                        en.ExtractToFile(target, true);
                    }
                }
            }
            try { System.IO.File.Delete(tmp); } catch {}
            // The stamp is written last, so an interrupted download or extract leaves the old
            // stamp or none, and the pack is pulled again next time.
            System.IO.File.WriteAllText(stamp, ver);
        } catch {}
    }

    /// <summary>
    /// Wraps each SendKeys special character in braces, e.g. a+b{ becomes a{+}b{{}; every other
    /// character passes through.
    /// </summary>
    static string EscKeys(string s)
    {
        // escape SendKeys metacharacters
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (char c in s) {
            if ("+^%~(){}[]".IndexOf(c) >= 0) sb.Append('{').Append(c).Append('}');
            else sb.Append(c);
        }
        return sb.ToString();
    }
    // write a text file even if it's read-only
    static void ForceWrite(string path, string content)
    {
        // Attributes such as read-only are cleared before the write. Every failure is ignored, so
        // callers cannot tell whether the write happened.
        try {
            if (File.Exists(path)) { try { File.SetAttributes(path, FileAttributes.Normal); } catch {} }
            File.WriteAllText(path, content);
        } catch {}
    }

    // ----- file tweaks -----
    // realmlist.wtf in the client folder and in each locale folder under Data
    void WriteRealmlist(string dir, int port)
    {
        // Port 3724 is written without a suffix; any other port is appended, e.g. 3728 gives the
        // host followed by :3728.
        string line = port == 3724 ? "set realmlist 203.0.113.10" : "set realmlist 203.0.113.10:" + port;
        ForceWrite(System.IO.Path.Combine(dir, "realmlist.wtf"), line);
        try {
            string data = System.IO.Path.Combine(dir, "Data");
            if (System.IO.Directory.Exists(data)) {
                string[] locales = System.IO.Directory.GetDirectories(data);
                for (int i=0;i<locales.Length;i++) {
                    string loc = locales[i];
                    // Only Data subfolders with four-character names get a copy, as those are
                    // taken to be the locale folders.
                    if (System.IO.Path.GetFileName(loc).Length == 4) ForceWrite(System.IO.Path.Combine(loc, "realmlist.wtf"), line);
                }
            }
        } catch {}
    }

    // ----- account config -----
    void SetAccount(string dir, string acct, int port)
    {
        // Keeps every line of Config.wtf except existing SET realmlist and SET accountName lines,
        // then appends fresh ones, so repeated launches never pile up duplicates.
        try {
            string wtf = System.IO.Path.Combine(dir, "WTF");
            if (!System.IO.Directory.Exists(wtf)) System.IO.Directory.CreateDirectory(wtf);
            string cfg = System.IO.Path.Combine(wtf, "Config.wtf");
            // always point the game's login at the server host
            string server = "203.0.113.10" + (port == 3724 ? "" : ":" + port);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (System.IO.File.Exists(cfg)) {
                // Read-only is cleared first so the rewrite below can succeed.
                try { System.IO.File.SetAttributes(cfg, FileAttributes.Normal); } catch {}
                string[] lines = System.IO.File.ReadAllLines(cfg);
                for (int i=0;i<lines.Length;i++) {
                    string ln = lines[i];
                    if (ln.StartsWith("SET realmlist")) { continue; }   // replaced below
                    if (ln.StartsWith("SET accountName")) continue;     // replaced below
                    sb.AppendLine(ln);
                }
            }
            sb.AppendLine("SET realmlist \"" + server + "\"");
            // Double quotes are stripped so the name cannot end the quoted value early; an empty
            // name leaves no accountName line at all.
            if (!string.IsNullOrEmpty(acct)) sb.AppendLine("SET accountName \"" + acct.Replace("\"", "") + "\"");
            System.IO.File.WriteAllText(cfg, sb.ToString());
        } catch {}
    }
}
// ===== Settings window: configure each realm's WoW.exe ONCE; JaldaVia remembers them =====
public class SettingsForm : Form
{
    /// <summary>
    /// Builds one row per REALMS entry, 42 pixels apart from y=48, and sizes the client area to
    /// match: five realms give a height of 64+210+26=300.
    /// </summary>
    public SettingsForm(Bridge b)
    {
        Text = "JaldaVia — Client Paths";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        int n = Bridge.REALMS.Length;
        ClientSize = new System.Drawing.Size(620, 64 + n*42 + 26);
        BackColor = System.Drawing.Color.FromArgb(18,14,34); ForeColor = System.Drawing.Color.White;
        Label info = new Label(); info.Text = "Point each realm to its WoW.exe (browse to your game folder):"; info.Location=new System.Drawing.Point(16,14); info.AutoSize=true; Controls.Add(info);
        List<string> subs = new List<string>(); List<TextBox> boxes = new List<TextBox>();
        int y = 48;
        foreach (string[] r in Bridge.REALMS) {
            string sub = r[1];
            Label lbl = new Label(); lbl.Text = r[0]; lbl.Location=new System.Drawing.Point(16, y+4); lbl.Size=new System.Drawing.Size(160,20); Controls.Add(lbl);
            TextBox tb = new TextBox(); tb.Location=new System.Drawing.Point(182,y); tb.Size=new System.Drawing.Size(322,22);
            tb.BackColor=System.Drawing.Color.FromArgb(30,24,50); tb.ForeColor=System.Drawing.Color.White;
            // A box is filled only when Resolve points at an existing file, so unconfigured realms
            // show empty.
            tb.Text = System.IO.File.Exists(b.Resolve(sub)) ? b.Resolve(sub) : ""; Controls.Add(tb);
            subs.Add(sub); boxes.Add(tb);
            Button br = new Button(); br.Text="Browse…"; br.Location=new System.Drawing.Point(514,y-1); br.Size=new System.Drawing.Size(88,24);
            br.FlatStyle=FlatStyle.Flat; br.BackColor=System.Drawing.Color.FromArgb(60,40,110); br.ForeColor=System.Drawing.Color.White;
            // Browse saves at once through SetPath, whether or not Save is clicked; sub and tb are
            // fresh locals in each pass, so each button updates its own row.
            br.Click += delegate(object s,EventArgs e){ string p = b.SetPath(sub); if (!string.IsNullOrEmpty(p)) tb.Text = p; };
            Controls.Add(br);
            y += 42;
        }
        Label tip = new Label(); tip.Text = "Tip: you can also paste the full path to WoW.exe, then click Save."; tip.Location=new System.Drawing.Point(16, y+2); tip.AutoSize=true; tip.ForeColor=System.Drawing.Color.FromArgb(160,150,200); Controls.Add(tip);
        Button save = new Button(); save.Text="Save"; save.Location=new System.Drawing.Point(514, y+4); save.Size=new System.Drawing.Size(88,26);
        save.FlatStyle=FlatStyle.Flat; save.BackColor=System.Drawing.Color.FromArgb(90,60,160); save.ForeColor=System.Drawing.Color.White;
        save.Click += delegate(object s,EventArgs e){
            // Only non-empty boxes naming existing files are stored; a cleared box leaves the
            // saved path untouched, and the dialog closes either way.
            for (int i=0;i<subs.Count;i++) { string p = boxes[i].Text.Trim().Trim('"'); if (p.Length>0 && File.Exists(p)) b.SetPathValue(subs[i], p); }
            this.Close();
        };
        Controls.Add(save);
    }
}
