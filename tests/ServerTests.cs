/*
 * Runs the launcher's network features against a ServerStub on a free loopback port. Each test
 * gets its own server and data folder holding launcher/ and an accounts.txt with two accounts, and
 * JALDAVIA_SERVER is set to that server, replacing the unused address from the base constructor.
 * Put writes server files under launcher/, while Touch writes a client file whose contents are its
 * own relative path, which later asserts compare against. The tests cover login and player count,
 * news with per-game fallbacks, add-on pack syncing on Play, publishing with the admin key, and
 * refusal of an unsigned self-update.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

// The launcher pointed (JALDAVIA_SERVER) at the stand-in server on a free loopback port with its own data folder.
public class ServerTests : LauncherTest
{
    readonly string Data = Temp();
    readonly ServerStub Server;

    public ServerTests()
    {
        // Binding port 0 lets the OS pick a free port; the listener is stopped at once so the
        // server can bind it.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        Server = new ServerStub(Data, port, "k3y"); Server.Start();
        Environment.SetEnvironmentVariable("JALDAVIA_SERVER", "http://127.0.0.1:" + port + "/");
        Directory.CreateDirectory(Path.Combine(Data, "launcher"));
        // Lines are name:password, and the password may contain spaces, as "pw one" checks.
        File.WriteAllText(Path.Combine(Data, "accounts.txt"), "alice:pw one\nbob:pw2\n");
    }
    /// <summary>
    /// The server is stopped before its folder is deleted, then the base removes the client
    /// folders.
    /// </summary>
    public override void Dispose() { Server.Stop(); try { Directory.Delete(Data, true); } catch {} base.Dispose(); }

    void Put(string file, string text) { File.WriteAllText(Path.Combine(Path.Combine(Data, "launcher"), file), text); }
    static void Touch(string dir, string file) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file))); File.WriteAllText(Path.Combine(dir, file), file); }
    static string AddOns(string client, string sub) { return Path.Combine(Path.Combine(Path.Combine(client, "Interface"), "AddOns"), sub); }

    [Fact]
    public void LoginAcceptsAnAccountAndRefusesAWrongPassword()
    {
        Assert.True(Bridge.Login("alice", "pw one"));
        Assert.False(Bridge.Login("alice", "pw2"));
    }

    [Fact]
    public void StatusCountsSignedInPlayers()
    {
        Bridge.Login("bob", "pw2");
        // The server counts distinct names signed in since it started; each test starts a new
        // server, so bob alone makes 1.
        Assert.Equal("{\"online\":true,\"players\":1}", Bridge.Status());
    }

    [Fact]
    public void NewsAndGameNewsWithTheWowFallback()
    {
        Put("news.json", "[{\"date\":\"2026-12-01\",\"html\":\"all\"}]");
        Put("news_fire.json", "[{\"date\":\"2026-12-02\",\"html\":\"fire\"}]");
        Assert.Equal("[{\"date\":\"2026-12-01\",\"html\":\"all\"}]", Bridge.News());
        Assert.Equal("[{\"date\":\"2026-12-02\",\"html\":\"fire\"}]", Bridge.GameNews("fire"));
        // "wow" falls back to the general news, and a game with no news_<game>.json gets an empty
        // array instead of the 404.
        Assert.Equal(Bridge.News(), Bridge.GameNews("wow"));
        Assert.Equal("[]", Bridge.GameNews("dino"));
    }

    [Fact]
    public void PlayPullsTheAddonPackOnlyWhenItsVersionChanged()
    {
        string d = Client("WoW335");
        // GD_ folders and Smokey are expected to be replaced by the pack, while Mine belongs to
        // the user and must survive.
        Touch(AddOns(d, ""), "GD_Old/a.lua"); Touch(AddOns(d, ""), "Smokey/old.lua"); Touch(AddOns(d, ""), "Mine/m.lua");
        File.WriteAllText(Path.Combine(d, ".gd_addons_ver"), "1");
        Put("addons_WoW335.ver", "2");
        using (ZipArchive z = ZipFile.Open(Path.Combine(Path.Combine(Data, "launcher"), "addons_WoW335.zip"), ZipArchiveMode.Create)) {
            // Entries are empty; the ../../ entry must not be written outside AddOns.
            z.CreateEntry("GD_New/n.lua"); z.CreateEntry("Smokey/s.lua"); z.CreateEntry("../../evil.txt");
        }
        Bridge.Play("WoW335", 3728, "alice", "", 0);
        Assert.True(File.Exists(AddOns(d, "GD_New/n.lua")) && File.Exists(AddOns(d, "Smokey/s.lua")) && File.Exists(AddOns(d, "Mine/m.lua")));
        Assert.False(Directory.Exists(AddOns(d, "GD_Old")) || File.Exists(AddOns(d, "Smokey/old.lua")) || File.Exists(Path.Combine(d, "evil.txt")));
        Assert.Equal("2", File.ReadAllText(Path.Combine(d, ".gd_addons_ver")));
        // The stored version now matches the server's 2, so a second Play must not download again
        // and the deleted folder stays gone.
        Directory.Delete(AddOns(d, "GD_New"), true);
        Bridge.Play("WoW335", 3728, "alice", "", 0);
        Assert.False(Directory.Exists(AddOns(d, "GD_New")));
    }

    [Fact]
    public void PublishNeedsTheAdminKeyAndSyncNowPullsWhatWasPublished()
    {
        string a = Client("WoW335", "a");
        Touch(AddOns(a, ""), "GD_Pack/p.lua"); Touch(AddOns(a, ""), "Smokey/s.lua"); Touch(AddOns(a, ""), "Mine/m.lua");
        // No admin.key exists in the settings folder yet.
        Assert.Equal("This launcher isn't set up to publish.", Bridge.Publish());
        Assert.Equal("Synced 0 client(s).", Bridge.SyncNow());
        File.WriteAllText(Settings("admin.key"), "wrong");
        // The server answers ok:false for a wrong key, which is reported per realm.
        Assert.StartsWith("Nothing published.  WoW335 FAIL", Bridge.Publish());
        // The server compares the key exactly, so the launcher must strip this trailing newline
        // for publishing to succeed.
        File.WriteAllText(Settings("admin.key"), "k3y\n");
        Assert.StartsWith("Published 1 pack(s)", Bridge.Publish());
        string b = Client("WoW335", "b");
        Assert.Equal("Synced 1 client(s).", Bridge.SyncNow());
        Assert.Equal("GD_Pack/p.lua", File.ReadAllText(AddOns(b, "GD_Pack/p.lua")));
        Assert.True(File.Exists(AddOns(b, "Smokey/s.lua")));
        // Only pack folders are uploaded, so client a's own Mine folder is not carried over to b.
        Assert.False(Directory.Exists(AddOns(b, "Mine")));
    }

    [Fact]
    public void SelfUpdateInstallsNoExeThatTheKeyDidNotSign()
    {
        string dir = Path.GetDirectoryName(Application.ExecutablePath), bat = Path.Combine(dir, "gd_update.bat");
        Environment.SetEnvironmentVariable("JALDAVIA_UPDATE_URL", Environment.GetEnvironmentVariable("JALDAVIA_SERVER") + "launcher/");
        Put("version.txt", "99");
        // The served exe is 20000 'x' bytes, but the signature below covers 20001 zero bytes, so
        // it cannot verify against the key in JALDAVIA_UPDATE_KEY.
        Put("JaldaVia.exe", new string('x', 20000));
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048)) {
            Environment.SetEnvironmentVariable("JALDAVIA_UPDATE_KEY", rsa.ToXmlString(false));
            File.WriteAllBytes(Path.Combine(Path.Combine(Data, "launcher"), "JaldaVia.exe.sig"), rsa.SignData(new byte[20001], "SHA256"));
        }
        try {
            typeof(MainForm).Assembly.GetType("Program").GetMethod("SelfUpdate", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            // With a failed signature check no gd_update.bat may be written; the finally removes
            // both files in case one appears.
            Assert.False(File.Exists(bat));
        } finally { File.Delete(bat); File.Delete(Path.Combine(dir, "JaldaVia_update.exe")); }
    }
}
