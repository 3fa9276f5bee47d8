using System;
using System.Windows.Forms;
using Microsoft.Win32;

class Program
{
    // Self-update. On launch the exe asks the server for a
    // version number; if it differs from this build it downloads the new exe,
    // checks the publisher's signature, swaps itself out and restarts. Zero user action.
    const string VERSION = "18";
    // where version.txt and the exe are; JALDAVIA_UPDATE_URL points the self-update at another server
    static string BASE { get { return Environment.GetEnvironmentVariable("JALDAVIA_UPDATE_URL") ?? "https://launcher-host.example/gameroom/launcher/"; } }
    // the publisher's public key (RSAKeyValue XML) that each update's signature must match; JALDAVIA_UPDATE_KEY sets it, and without one no update is installed
    static string UPDATE_KEY { get { return Environment.GetEnvironmentVariable("JALDAVIA_UPDATE_KEY") ?? ""; } }

    static void SelfUpdate()
    {
        try
        {
            string remote;
            using (var wc = new System.Net.WebClient())
                remote = wc.DownloadString(BASE + "version.txt").Trim();
            // Plain string equality, not ordering, so any differing server value, even a lower
            // number, triggers an install.
            if (string.IsNullOrEmpty(remote) || remote == VERSION) return; // up to date
            string current = Application.ExecutablePath;
            string dir = System.IO.Path.GetDirectoryName(current);
            // Fixed name in the exe's own folder, so that folder must be writable; the next
            // attempt's download replaces any leftover.
            string incoming = System.IO.Path.Combine(dir, "JaldaVia_update.exe");
            using (var wc = new System.Net.WebClient())
                wc.DownloadFile(BASE + "JaldaVia.exe", incoming);
            // A missing or sub-10000-byte file counts as a failed download; the current exe keeps
            // running.
            if (!System.IO.File.Exists(incoming) || new System.IO.FileInfo(incoming).Length < 10000) return;
            // install only what the publisher signed: JaldaVia.exe.sig is the RSA SHA-256 signature of the exe
            using (var wc = new System.Net.WebClient())
            using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
            {
                rsa.FromXmlString(UPDATE_KEY);
                // A missing .sig or malformed key throws into the outer catch; a bad signature
                // returns. Either way the current exe keeps running.
                if (!rsa.VerifyData(System.IO.File.ReadAllBytes(incoming), "SHA256", wc.DownloadData(BASE + "JaldaVia.exe.sig"))) return;
            }
            // Windows will not overwrite a running exe - a temp cmd script waits,
            // swaps the file in, relaunches, then deletes itself.
            string bat = System.IO.Path.Combine(dir, "gd_update.bat");
            // '%' is special in batch files and must be doubled to stay literal.
            string batIncoming = incoming.Replace("%", "%%");
            string batCurrent = current.Replace("%", "%%");
            System.IO.File.WriteAllText(bat,
                "@echo off\r\nping 127.0.0.1 -n 2 >nul\r\n" +
                "move /y \"" + batIncoming + "\" \"" + batCurrent + "\" >nul\r\n" +
                "start \"\" \"" + batCurrent + "\"\r\ndel \"%~f0\"\r\n");
            var psi = new System.Diagnostics.ProcessStartInfo(bat);
            psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            psi.UseShellExecute = true;
            psi.WorkingDirectory = dir;
            System.Diagnostics.Process.Start(psi);
            // Exit immediately so the exe is no longer running by the time the ping delay ends and
            // the move runs.
            Environment.Exit(0);
        }
        catch { /* offline / error: just run the current version */ }
    }

    [STAThread]
    static void Main()
    {
        // Set before SelfUpdate so its HTTPS requests negotiate TLS 1.2.
        try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; } catch { }
        SelfUpdate();
        // Force IE11 rendering for this exe so embedded browser
        // content respects modern CSS/HTML. Cost: one HKCU registry write per
        // run, idempotent.
        try {
            // Keyed by file name alone, so a renamed exe gets its own entry.
            string exe = System.IO.Path.GetFileName(Application.ExecutablePath);
            using (var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
            {
                key.SetValue(exe, 11001, RegistryValueKind.DWord);
            }
        } catch { /* HKCU write rarely fails; ignore */ }
        try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
