/*
 * Tests the launcher's Bridge, MainForm and SettingsForm in-process with no server reachable. Each
 * test gets a fresh LauncherTest instance, which points settings at a shared temporary config
 * root, wipes the launcher's settings subfolder, aims JALDAVIA_SERVER at an unused loopback
 * address and builds a new Bridge. Client() fakes an installed game by writing an executable
 * script as WoW.exe and saving it as a realm's path, so Play can really start it. Parallel runs
 * are turned off because all tests share process-wide environment variables and one settings
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test gets its own folder; the settings folder (ApplicationData) is a temporary one, never the user's.
public abstract class LauncherTest : IDisposable
{
    /// <summary>
    /// Created once per process and shared by every test; only its JaldaVia subfolder is cleared
    /// per test.
    /// </summary>
    protected static readonly string Config = Temp();
    protected readonly string Dir = Temp();
    protected readonly Bridge Bridge;

    /// <summary>
    /// Set in the static constructor so it is in place before any instance, and so before any
    /// Bridge, reads ApplicationData; on Unix .NET takes that folder from XDG_CONFIG_HOME.
    /// </summary>
    static LauncherTest() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config); }
    protected LauncherTest()
    {
        // Removes settings left by an earlier test, such as paths.dat or login.dat, so each test
        // starts with none.
        if (Directory.Exists(Settings(""))) Directory.Delete(Settings(""), true);
        Environment.SetEnvironmentVariable("JALDAVIA_SERVER", "http://127.0.0.1:9/"); // no server
        Bridge = new Bridge(null);
    }
    /// <summary>
    /// Only the per-test folder is removed here; Config stays for the whole run, and delete errors
    /// are ignored.
    /// </summary>
    public virtual void Dispose() { try { Directory.Delete(Dir, true); } catch {} }

    protected static string Temp() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jv_" + Guid.NewGuid().ToString("N"))).FullName; }
    protected static string Settings(string file) { return Path.Combine(Path.Combine(Config, "JaldaVia"), file); }

    // a client folder whose WoW.exe is a small executable that leaves "launched" in its working folder, saved as the realm's path
    protected string Client(string sub, string name = "a")
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.Combine(Dir, name), sub)).FullName, exe = Path.Combine(dir, "WoW.exe");
        File.WriteAllText(exe, "#!/bin/sh\ntouch launched\n");
        // The script is started as a program, so it needs the execute bit; WaitForExit makes sure
        // chmod has finished before Play can run it.
        System.Diagnostics.Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
        Bridge.SetPathValue(sub, exe);
        return dir;
    }
}

public class LauncherTests : LauncherTest
{
    [Fact]
    public void PageLoadsFromResourcesWithTheLogo()
    {
        string html = (string)typeof(MainForm).GetMethod("LoadHtml", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        Assert.DoesNotContain("UI load error", html);
        Assert.DoesNotContain("{{LOGO}}", html);
        Assert.Contains("<img src=\"data:image/png;base64,", html);
    }

    [Fact]
    public void ClientPathIsSavedResolvedAndFallsBackNextToTheLauncher()
    {
        string exe = Path.Combine(Client("WoWLegion"), "WoW.exe");
        // Saved with surrounding spaces and quotes; Resolve must still return the bare path.
        Bridge.SetPathValue("WoWLegion", " \"" + exe + "\" ");
        Assert.Equal(exe, Bridge.Resolve("WoWLegion"));
        Assert.True(Bridge.Installed("WoWLegion"));
        // Once the file is gone, Resolve falls back to Root()/WoWLegion/WoW.exe and Installed
        // turns false.
        File.Delete(exe);
        Assert.Equal(Path.Combine(Path.Combine(Bridge.Root(), "WoWLegion"), "WoW.exe"), Bridge.Resolve("WoWLegion"));
        Assert.False(Bridge.Installed("WoWLegion"));
    }

    [Fact]
    public void SettingsSaveKeepsOnlyPathsToFilesThatExist()
    {
        string exe = Path.Combine(Path.Combine(Dir, "x"), "Wow.exe"), missing = Path.Combine(Dir, "missing.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)); File.WriteAllText(exe, "");
        using (SettingsForm f = new SettingsForm(Bridge)) {
            TextBox[] boxes = f.Controls.OfType<TextBox>().ToArray();
            // The first text box is taken as the first realm's path box, matching REALMS[0][1]
            // below; the last Button is taken as the save button and clicked through the protected
            // OnClick.
            boxes[0].Text = "\"" + exe + "\""; boxes[1].Text = missing;
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f.Controls.OfType<Button>().Last(), new object[] { EventArgs.Empty });
        }
        Assert.Equal(exe, Bridge.Resolve(Bridge.REALMS[0][1]));
        Assert.DoesNotContain(missing, File.ReadAllText(Settings("paths.dat")));
    }

    [Fact]
    public void RememberMeSavesLoadsAndClears()
    {
        Assert.Equal("", Bridge.LoadCred());
        Bridge.SaveCred("alice", "s3cret pass");
        // The password must not appear as plain text in login.dat; LoadCred returns name and
        // password joined by a newline.
        Assert.DoesNotContain("s3cret", File.ReadAllText(Settings("login.dat")));
        Assert.Equal("alice\ns3cret pass", Bridge.LoadCred());
        Bridge.ClearCred();
        Assert.Equal("", Bridge.LoadCred());
    }

    [Fact]
    public void PlayPointsTheClientAtTheServer()
    {
        string d = Client("WoW335"), data = Path.Combine(d, "Data"), wtf = Path.Combine(Path.Combine(d, "WTF"), "Config.wtf");
        Directory.CreateDirectory(Path.Combine(data, "enGB")); Directory.CreateDirectory(Path.Combine(data, "Interface"));
        Directory.CreateDirectory(Path.GetDirectoryName(wtf));
        File.WriteAllLines(wtf, new[] { "SET gxResolution \"800x600\"", "SET realmlist \"old\"", "SET accountName \"bob\"" });
        // Expected result: realmlist.wtf in the client root and in each locale folder under Data
        // (enGB, not Interface) reads address:port, and Config.wtf keeps its other lines but gets
        // the new realmlist and account name.
        Bridge.Play("WoW335", 3728, "alice", "pa{s}s", 0);
        Assert.Equal("set realmlist 203.0.113.10:3728", File.ReadAllText(Path.Combine(d, "realmlist.wtf")));
        Assert.Equal("set realmlist 203.0.113.10:3728", File.ReadAllText(Path.Combine(Path.Combine(data, "enGB"), "realmlist.wtf")));
        Assert.False(File.Exists(Path.Combine(Path.Combine(data, "Interface"), "realmlist.wtf")));
        // The script runs on its own; poll up to 50 × 100 ms = 5 s for its marker file.
        for (int i = 0; i < 50 && !File.Exists(Path.Combine(d, "launched")); i++) System.Threading.Thread.Sleep(100);
        Assert.True(File.Exists(Path.Combine(d, "launched")));
        Assert.Equal(new[] { "SET gxResolution \"800x600\"", "SET realmlist \"203.0.113.10:3728\"", "SET accountName \"alice\"" }, File.ReadAllLines(wtf));
        string v = Client("WoWVanilla26");
        // With port 3724 the realmlist line is written without a port suffix.
        Bridge.Play("WoWVanilla26", 3724, "alice", "", 0);
        Assert.Equal("set realmlist 203.0.113.10", File.ReadAllText(Path.Combine(v, "realmlist.wtf")));
    }

    [Fact]
    public void PlaySteamAsksForSteamWhenItIsNotRunning()
    {
        Assert.Equal("Please open Steam first, then click Play again to launch Fire.", Bridge.PlaySteam(1, "Fire"));
    }
}
