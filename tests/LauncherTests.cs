// Runs under stubs/run (see the README). The form and its members are private, so they are
// reached by reflection on the type in Program.exe.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// xUnit builds a fresh instance for each test, so each test gets its own tmp folder, a cleared
/// ClientDir registry value and its own list of opened forms to close.
/// </summary>
public class LauncherTests : IDisposable
{
    /// <summary>
    /// Throws while the class is initialised if the Program assembly or the FentatraInstaller type
    /// in it cannot be loaded, so every test fails at once instead of one by one.
    /// </summary>
    static readonly Type T = Type.GetType("FentatraInstaller, Program", true);
    /// <summary>
    /// Without BindingFlags.Public, lookups with these flags find only private and internal
    /// members.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
    /// <summary>
    /// Registry path under HKEY_CURRENT_USER whose ClientDir value holds the saved client folder.
    /// </summary>
    const string Key = @"Software\FentatraWotLK";
    /// <summary>
    /// Folder holding browser.log and access.log, which the Website and Install tests read.
    /// </summary>
    static readonly string Run = Environment.GetEnvironmentVariable("STUB_RUN");
    /// <summary>
    /// Path.Combine throws on a null WEBROOT, so a missing variable fails type initialisation
    /// rather than a single test.
    /// </summary>
    static readonly string Web = Path.Combine(Environment.GetEnvironmentVariable("WEBROOT"), "downloads");
    static readonly string Stub = Environment.GetEnvironmentVariable("STUB_CLIENT");
    // Three levels below /, out of ScanForClient's reach.
    readonly string tmp = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// ClientDir as it was before the test, or null if it was absent.
    /// </summary>
    readonly object saved;
    readonly List<Form> forms = new List<Form>();

    // The user's saved client folder is set aside for each test and put back after it.
    public LauncherTests()
    {
        // CreateSubKey opens the key or creates it, and DeleteValue with false does not throw when
        // the value is missing, so each test starts with no saved folder.
        using (var k = Registry.CurrentUser.CreateSubKey(Key)) { saved = k.GetValue("ClientDir"); k.DeleteValue("ClientDir", false); }
        Directory.CreateDirectory(Path.Combine(Web, "t"));
    }

    public void Dispose()
    {
        using (var k = Registry.CurrentUser.CreateSubKey(Key))
            if (saved != null) k.SetValue("ClientDir", saved); else k.DeleteValue("ClientDir", false);
        foreach (var f in forms)
        {
            // Clearing busy lets Close go through without the Yes/No prompt that
            // Close_DuringDownloadAsks shows.
            Set(f, "busy", false);
            // Errors are swallowed because tests that start the game leave the form already
            // disposed, and Invoke then throws.
            try { f.Invoke(new Action(f.Close)); } catch { }
        }
        try { Directory.Delete(tmp, true); } catch { }
    }

    /// <summary>
    /// The nonPublic flag allows a private constructor; the form belongs to the calling thread.
    /// </summary>
    static Form New() { return (Form)Activator.CreateInstance(T, true); }
    /// <summary>
    /// Pass null as f for static methods; exceptions arrive wrapped in TargetInvocationException,
    /// which Install_ResumesWithRange relies on.
    /// </summary>
    static object Call(object f, string m, params object[] a) { return T.GetMethod(m, Any).Invoke(f, a); }
    static object Get(object f, string n) { return T.GetField(n, Any).GetValue(f); }
    static void Set(object f, string n, object v) { T.GetField(n, Any).SetValue(f, v); }

    // The form with its message loop on a thread of its own, as Main runs it.
    Form Open()
    {
        Form f = null;
        var shown = new ManualResetEventSlim();
        // f is set before Application.Run, and Shown fires only once the handle exists, so Invoke
        // on f works once the wait returns; IsBackground keeps a leftover loop from holding the
        // test process open.
        new Thread(() => { f = New(); f.Shown += (s, e) => shown.Set(); Application.Run(f); }) { IsBackground = true }.Start();
        Assert.True(shown.Wait(20000));
        forms.Add(f);
        return f;
    }

    /// <summary>
    /// BeginInvoke returns at once, which is needed when the call opens a modal dialog: Invoke
    /// would block until the dialog closed, and Press could never click it.
    /// </summary>
    static void Ui(Form f, Action a) { f.BeginInvoke(a); }

    static void Until(Func<bool> ok)
    {
        // Polls every 50 ms and fails the test after 20 seconds.
        for (var sw = Stopwatch.StartNew(); !ok(); Thread.Sleep(50)) Assert.True(sw.ElapsedMilliseconds < 20000, "timed out");
    }

    // Presses a button of the dialog that the form's thread shows, after pick has set it up.
    static void Press(Form f, string button, Action<Form> pick = null)
    {
        // Runs the lookup on the form's thread, where the dialog's modal loop still processes
        // Invoke, and keeps polling until a dialog exists.
        Until(() => (bool)f.Invoke(new Func<bool>(() =>
        {
            // Application.OpenForms holds forms from every thread; a form with InvokeRequired
            // false here was made on f's thread, which picks out f's dialog and skips other tests'
            // forms.
            var d = Application.OpenForms.Cast<Form>().FirstOrDefault(o => o != f && !o.InvokeRequired);
            if (d == null) return false;
            if (pick != null) pick(d);
            // First throws if no button has this text, and the error surfaces through Invoke.
            d.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
            return true;
        })));
    }

    static string Sha(string s)
    {
        // Lowercase hex with no dashes, 64 characters, in the same form the manifest lines use.
        using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLower();
    }

    // Serves body at downloads/t/name and returns its URL.
    static string Put(string name, string body)
    {
        File.WriteAllText(Path.Combine(Web, "t", name), body);
        return "https://gamerealm.example/downloads/t/" + name;
    }

    static void Manifest(params string[] lines)
    {
        // Lines are joined with "\n" and get no trailing newline.
        File.WriteAllText(Path.Combine(Web, "wotlk-patch-manifest.txt"), string.Join("\n", lines));
    }

    // A copy of the stand-in client, in tmp unless name is a full path.
    string Client(string name = "client")
    {
        // Path.Combine returns name itself when it is rooted, which is how a full path escapes
        // tmp.
        var c = Path.Combine(tmp, name);
        foreach (var f in Directory.GetFiles(Stub, "*", SearchOption.AllDirectories))
        {
            // The remainder keeps its leading separator, so Stub/Data/x becomes c/Data/x.
            var to = c + f.Substring(Stub.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            // File.Copy throws if the target exists, so each name can be used only once per test.
            File.Copy(f, to);
        }
        return c;
    }

    [Fact]
    public void Start_PaintsArtAndOffersInstall()
    {
        using (var f = New())
        using (var b = new Bitmap(f.Width, f.Height))
        {
            // Forces the form's painting to run; with the registry cleared and tmp outside the
            // scan, no client is found.
            f.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size));
            Assert.Null(Get(f, "clientDir"));
        }
    }

    [Fact]
    public void Realm_ReadsOnline()
    {
        using (var f = New())
        {
            // Waits for the realm check to move realmState off 0, then expects 1.
            Until(() => (int)Get(f, "realmState") != 0);
            Assert.Equal(1, Get(f, "realmState"));
        }
    }

    [Fact]
    public void FindClient_ScansOrReadsSavedAndChecksBuild()
    {
        var home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "launcher-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            var found = Client(Path.Combine(home, "client"));   // two levels below home, as deep as the scan looks
            // The constructor finds the client by scanning and stores it in the registry.
            using (var f = New()) Assert.Equal(found, Get(f, "clientDir"));
            using (var k = Registry.CurrentUser.OpenSubKey(Key)) Assert.Equal(found, k.GetValue("ClientDir"));
        }
        finally { Directory.Delete(home, true); }
        var c = Client();
        Assert.True((bool)Call(null, "IsClient9056", c));
        var other = Path.Combine(tmp, "other");
        Directory.CreateDirectory(Path.Combine(other, "Data"));
        // The folder has a Data folder and a Wow.exe, so only the version check can reject it.
        File.Copy(T.Assembly.Location, Path.Combine(other, "Wow.exe"));   // file version 1.0.0.0
        Assert.False((bool)Call(null, "IsClient9056", other));
        using (var f = New())
        {
            Call(f, "SaveClient", c);
            // A folder saved with SaveClient is returned by FindClient.
            Assert.Equal(c, Call(f, "FindClient"));
        }
        // Without its Data folder, a folder with the right Wow.exe no longer counts as a client.
        Directory.Delete(Path.Combine(c, "Data"), true);
        Assert.False((bool)Call(null, "IsClient9056", c));
    }

    [Fact]
    public void Options_AdoptsClientOrPlansInstall()
    {
        var c = Client();
        var f = Open();
        // Mono's folder tree: Desktop, My Computer, then "/" down; each node's Tag is its path.
        Action<Form> pick = d =>
        {
            var tv = d.Controls.OfType<TreeView>().First();
            var n = tv.Nodes[0]; n.Expand();
            n = n.Nodes[1]; n.Expand();
            n = n.Nodes[0];
            // Skip(1) drops the empty element before the leading "/"; for example,
            // /tmp/launcher-tests/<guid>/client walks through tmp, launcher-tests, the guid, then
            // client.
            foreach (var part in c.Split('/').Skip(1))
            {
                n.Expand();
                n = n.Nodes.Cast<TreeNode>().First(x => x.Text == part);
            }
            tv.SelectedNode = n;
        };
        // BeginInvoke, because "opt" opens a folder dialog that Press must click.
        Ui(f, () => Call(f, "OnBtn", "opt"));
        Press(f, "OK", pick);
        Until(() => Get(f, "clientDir") != null);
        Assert.Equal(c, Get(f, "clientDir"));
        Assert.Equal(c, Call(f, "FindClient"));
        // With Wow.exe gone the folder is no longer a client, so picking it sets pending to a
        // "Fentatra WotLK" subfolder and leaves clientDir null.
        File.Delete(Path.Combine(c, "Wow.exe"));
        Ui(f, () => Call(f, "OnBtn", "opt"));
        Press(f, "OK", pick);
        Until(() => Get(f, "pending") != null);
        Assert.Null(Get(f, "clientDir"));
        Assert.Equal(Path.Combine(c, "Fentatra WotLK"), Get(f, "pending"));
    }

    [Fact]
    public void WebsiteAndSupport_OpenTheirPages()
    {
        using (var f = New())
        {
            Call(f, "OnBtn", "web");
            Call(f, "OnBtn", "sup");
        }
        var log = Path.Combine(Run, "browser.log");
        // The two pages may open in either order, so the lines are sorted before the comparison.
        Until(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
        Assert.Equal(new[] { "https://discord.gg/INVITE_CODE", "https://gamerealm.example/" }, File.ReadAllLines(log).OrderBy(l => l));
    }

    [Fact]
    public void Install_DownloadsThenRefusesUnknownArchive()
    {
        var dir = Path.Combine(tmp, "game");
        var f = Open();
        // Setting pending directly skips the folder dialog.
        Set(f, "pending", dir);
        f.Invoke(new Action(() => Call(f, "OnBtn", "play")));
        Until(() => !(bool)Get(f, "busy"));
        Assert.Equal("Error: download was corrupted and removed (press Install to resume)", Get(f, "statusText"));
        // Neither the .part file nor a finished archive is left behind.
        Assert.Empty(Directory.GetFiles(dir));
        Assert.Null(Get(f, "clientDir"));
    }

    [Fact]
    public void Install_ResumesWithRange()
    {
        var dir = Path.Combine(tmp, "game");
        Directory.CreateDirectory(dir);
        var zip = File.ReadAllBytes(Path.Combine(Web, "Fentatra-WotLK-Client.zip"));
        // The first 1000 bytes of the real archive, left as a partial download to resume from.
        File.WriteAllBytes(Path.Combine(dir, "Fentatra-WotLK-Client.zip.part"), zip.Take(1000).ToArray());
        using (var f = New())
        {
            var e = Assert.Throws<TargetInvocationException>(() => Call(f, "Download", dir));
            Assert.Equal("download was corrupted and removed", e.InnerException.Message);
        }
        var last = File.ReadAllLines(Path.Combine(Run, "access.log")).Last(l => l.Contains("Client.zip"));
        // Requesting from byte 1000 makes the server answer 206 with the rest; a 5000-byte zip
        // would give " 206 4000 ".
        Assert.Contains("\" 206 " + (zip.Length - 1000) + " ", last);
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void Play_UpdatesAndStartsGame()
    {
        var c = Client();
        File.WriteAllText(Path.Combine(c, "Data", "patch-4.MPQ"), "old");
        // Manifest lines take the form path|sha256|url.
        Manifest("Data/patch-4.MPQ|" + Sha("new") + "|" + Put("p4", "new"));
        var f = Open();
        Set(f, "clientDir", c);
        Ui(f, () => Call(f, "OnBtn", "play"));
        // The form disposes itself once it has started the game.
        Until(() => f.IsDisposed);
        Assert.Equal("new", File.ReadAllText(Path.Combine(c, "Data", "patch-4.MPQ")));
        Until(() => File.Exists(Path.Combine(c, "Wow.exe.log")));
        Assert.Equal(c, File.ReadAllText(Path.Combine(c, "Wow.exe.log")).Trim());
    }

    [Fact]
    public void Update_KeepsToItsRules()
    {
        var c = Client();
        File.WriteAllText(Path.Combine(c, "Data", "same.MPQ"), "same");
        var url = Put("a", "A");
        // Expected outcomes, line by line: the comment line is skipped; the two-field line is
        // skipped; an uppercase hash is accepted; an AddOns path is allowed; a matching file is
        // not fetched, since its URL is missing; a WTF path is refused; another host is refused;
        // and a path that climbs out of the client through a folder whose name begins with
        // "client" is refused.
        Manifest(
            "# comment|" + Sha("A") + "|" + url,
            "Data/short|" + Sha("A"),
            "Data/a.MPQ|" + Sha("A").ToUpper() + "|" + url,
            "Interface/AddOns/X/x.lua|" + Sha("A") + "|" + url,
            "Data/same.MPQ|" + Sha("same") + "|https://gamerealm.example/downloads/t/missing",
            "WTF/x.wtf|" + Sha("A") + "|" + url,
            "Data/b.MPQ|" + Sha("A") + "|https://elsewhere.example/downloads/t/a",
            "Data/../../client2/x.MPQ|" + Sha("A") + "|" + url);   // a sibling folder that shares the prefix
        using (var f = New()) Call(f, "UpdatePatches", c);
        Assert.Equal("A", File.ReadAllText(Path.Combine(c, "Data", "a.MPQ")));
        Assert.Equal("A", File.ReadAllText(Path.Combine(c, "Interface", "AddOns", "X", "x.lua")));
        Assert.Equal("same", File.ReadAllText(Path.Combine(c, "Data", "same.MPQ")));
        Assert.False(File.Exists(Path.Combine(c, "Data", "short")));
        Assert.False(Directory.Exists(Path.Combine(c, "WTF")));
        Assert.False(File.Exists(Path.Combine(c, "Data", "b.MPQ")));
        Assert.False(Directory.Exists(Path.Combine(tmp, "client2")));
        // No temporary .download files may remain, whether the download succeeded or was refused.
        Assert.Empty(Directory.GetFiles(c, "*.download", SearchOption.AllDirectories));
    }

    [Fact]
    public void Play_BadPatchOffersToStartWithout()
    {
        var c = Client();
        File.WriteAllText(Path.Combine(c, "Data", "bad.MPQ"), "old");
        // The served body hashes differently from Sha("good"), so the download must be refused.
        Manifest("Data/bad.MPQ|" + Sha("good") + "|" + Put("bad", "bad"));
        var f = Open();
        Set(f, "clientDir", c);
        f.Invoke(new Action(() => Call(f, "OnBtn", "play")));
        Until(() => !(bool)Get(f, "busy"));
        Assert.Equal("Could not update the Fentatra patch (bad.MPQ was corrupted). Press Play to start anyway.", Get(f, "statusText"));
        // The old file survives and the temporary download is removed.
        Assert.Equal("old", File.ReadAllText(Path.Combine(c, "Data", "bad.MPQ")));
        Assert.False(File.Exists(Path.Combine(c, "Data", "bad.MPQ.download")));
        // A second Play starts the game without retrying the patch.
        Ui(f, () => Call(f, "OnBtn", "play"));
        Until(() => f.IsDisposed);
        Until(() => File.Exists(Path.Combine(c, "Wow.exe.log")));
    }

    [Fact]
    public void StartGame_SetsConfigAndPrefersLauncher()
    {
        var c = Client();
        Directory.CreateDirectory(Path.Combine(c, "Data", "deDE"));
        Directory.CreateDirectory(Path.Combine(c, "WTF"));
        // Covers a lowercase "set", a key in other case, a key that shares a prefix, and a
        // repeated gxWindow.
        File.WriteAllText(Path.Combine(c, "WTF", "Config.wtf"),
            "SET gxWindow \"0\"\nset GXRESOLUTION \"800x600\"\nSET gxWindowX \"5\"\nSET gxWindow \"0\"\nSET other \"1\"\n");
        File.Copy(Path.Combine(c, "Wow.exe"), Path.Combine(c, "Launcher.exe"));
        var f = Open();
        Set(f, "clientDir", c);
        Ui(f, () => Call(f, "StartGame"));
        Until(() => f.IsDisposed);
        var s = Screen.PrimaryScreen.Bounds;
        // Only the first gxWindow becomes 1, and gxResolution is renamed and set to the screen
        // size (1920x1080 on such a screen); gxWindowX and the second gxWindow stay as they are,
        // missing keys are appended, and lines end in CRLF.
        Assert.Equal("SET gxWindow \"1\"\r\nSET gxResolution \"" + s.Width + "x" + s.Height + "\"\r\nSET gxWindowX \"5\"\r\nSET gxWindow \"0\"\r\nSET other \"1\"\r\n" +
            "SET gxMaximize \"1\"\r\nSET gxRefresh \"60\"\r\n", File.ReadAllText(Path.Combine(c, "WTF", "Config.wtf")));
        Assert.StartsWith("set realmlist play.gamerealm.example\r\n", File.ReadAllText(Path.Combine(c, "Data", "enUS", "realmlist.wtf")));
        // The realmlist is written under enUS and not under the deDE folder.
        Assert.False(File.Exists(Path.Combine(c, "Data", "deDE", "realmlist.wtf")));
        Until(() => File.Exists(Path.Combine(c, "Launcher.exe.log")));
        // Launcher.exe ran, and Wow.exe did not.
        Assert.False(File.Exists(Path.Combine(c, "Wow.exe.log")));
    }

    [Fact]
    public void Play_RefusedWhileGameRuns()
    {
        var wow = Path.Combine(tmp, "Wow");
        Directory.CreateDirectory(tmp);
        // A copy of sleep named Wow gives a running process with that name for 30 seconds.
        File.Copy("/bin/sleep", wow);
        using (var p = Process.Start(wow, "30"))
        using (var f = New())
        {
            // Play runs on the test thread, and the process is killed as soon as it returns.
            Call(f, "Play");
            p.Kill();
            Assert.Equal("World of Warcraft is already running. Close it, then press Play.", Get(f, "statusText"));
            Assert.False((bool)Get(f, "busy"));
        }
    }

    [Fact]
    public void Close_DuringDownloadAsks()
    {
        var f = Open();
        // busy stands in for a running download.
        Set(f, "busy", true);
        Ui(f, f.Close);
        Press(f, "No");
        // Gives a wrongly accepted close time to dispose the form before the check.
        Thread.Sleep(500);
        Assert.False(f.IsDisposed);
        Ui(f, f.Close);
        Press(f, "Yes");
        Until(() => f.IsDisposed);
    }
}
