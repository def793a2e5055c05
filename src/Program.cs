/*
 * Windows Forms launcher that paints its own window, finds or installs a game client, and starts
 * it on a fixed realm. The constructor locates the client from the exe folder, then the registry,
 * then a disk scan, and polls the realm every 15 seconds on a background thread. Play with a known
 * client runs a manifest-driven patch update on a worker thread, then rewrites the realmlist and
 * Config.wtf and starts the game. With no client, Install downloads a resumable zip, checks its
 * SHA-256 and extracts it. Workers share state with the UI through volatile fields (busy,
 * statusText, progress, realmState), post repaints through BeginInvoke, and OnPaint draws from
 * those fields.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

class FentatraInstaller : Form
{
    const string ZipUrl = "https://gamerealm.example/downloads/Fentatra-WotLK-Client.zip";
    /// <summary>
    /// Compared with the lowercase hex from Sha(). Replacing the archive means updating this hash
    /// and ZipSize together, because ZipSize also decides when a download counts as complete.
    /// </summary>
    const string ZipSha = "a94614b2cc31cb62fb830887ddaa48697b3ae32328167558be628038647b37f0";
    /// <summary>
    /// Also the denominator for the progress bar and the ETA, and the length at which Download
    /// stops requesting bytes.
    /// </summary>
    const long ZipSize = 12422068203L;                 // download size only; extracted size is ~25 GB
    const string Realm = "play.gamerealm.example";
    const string ManifestUrl = "https://gamerealm.example/downloads/wotlk-patch-manifest.txt";
    const string DownloadBase = "https://gamerealm.example/downloads/";
    const string Agent = "FentatraLauncher/4.0";
    const string RegKey = @"Software\FentatraWotLK";
    /// <summary>
    /// Layout: the background fills rows 0 to TopH and the bar image fills the next 80 rows, so H =
    /// 398 + 80 = 478; the button rectangles all lie in that bottom band.
    /// </summary>
    const int    W = 638;
    const int    TopH = 398;       // background 398 + bar 80
    const int    H = 478;
    Image bg, bar;
    /// <summary>
    /// A non-null clientDir sends Play to Play(); otherwise pending holds a folder chosen in
    /// Options, which Install uses instead of the default.
    /// </summary>
    string clientDir, pending;
    /// <summary>
    /// Set on the UI thread before a worker starts and cleared when it ends; while true, Options
    /// and Play clicks are ignored and closing asks for confirmation.
    /// </summary>
    volatile bool busy;
    bool skipUpdate;              // set after a failed update so the next Play starts the game without updating
    volatile string statusText = "";
    /// <summary>
    /// -1 hides the bar; 0 to 1000 is per-mille filled, so 500 draws half the width.
    /// </summary>
    volatile int progress = -1;
    volatile int realmState;      // 0 unknown, 1 online, 2 offline
    string hover = "";
    Rectangle bOpt = new Rectangle(14, 433, 107, 27);
    Rectangle bSup = new Rectangle(128, 433, 110, 27);
    Rectangle bWeb = new Rectangle(246, 433, 106, 27);
    Rectangle bPlay = new Rectangle(527, 407, 105, 61);
    Font fH1 = new Font("Georgia", 17, FontStyle.Bold);
    Font fH2 = new Font("Georgia", 11, FontStyle.Bold);
    Font fBody = new Font("Georgia", 10);
    Font fSm = new Font("Georgia", 8.5f);
    Font fPlay = new Font("Georgia", 15, FontStyle.Bold);
    Color brown = Color.FromArgb(90, 26, 8);
    Color text = Color.FromArgb(59, 42, 20);
    Color gold = Color.FromArgb(247, 196, 36);

    [STAThread]
    static void Main()
    {
        // Lets the WebClient and HttpWebRequest calls negotiate TLS 1.2 as well as the older
        // versions.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.Run(new FentatraInstaller());
    }

    static Image Res(string n)
    {
        // The name must match the embedded resource name exactly. GDI+ reads an image from its
        // stream for as long as the image lives, so a copy is kept and the stream can close.
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(n))
        using (var i = Image.FromStream(s)) return new Bitmap(i);
    }

    /// <summary>
    /// FindClient runs before the window shows, so a full disk scan delays the first paint. The
    /// first CheckRealm runs at once so the status does not read "checking..." for the first 15
    /// seconds.
    /// </summary>
    FentatraInstaller()
    {
        Text = "Fentatra WotLK v3.0.2.9056";
        ClientSize = new Size(W, H);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        bg = Res("bg.jpg");
        bar = Res("bar.png");
        clientDir = FindClient();
        MouseMove += (s, e) =>
        {
            var h = Hit(e.Location);
            // Repaints only when the hovered target changes, not on every mouse move.
            if (h != hover) { hover = h; Cursor = h == "" ? Cursors.Default : Cursors.Hand; Invalidate(); }
        };
        MouseClick += (s, e) => OnBtn(Hit(e.Location));
        // A Forms timer ticks on the UI thread; CheckRealm starts its own thread so the socket
        // wait never blocks the window.
        var t = new System.Windows.Forms.Timer { Interval = 15000 };
        t.Tick += (s, e) => CheckRealm();
        t.Start();
        CheckRealm();
        FormClosing += (s, e) =>
        {
            // Answering Yes lets the form close and the background worker dies with the process,
            // leaving the .part file for a later resume.
            if (busy && MessageBox.Show("Cancel the download? It can be resumed later.", Text, MessageBoxButtons.YesNo) == DialogResult.No) e.Cancel = true;
        };
    }

    /// <summary>
    /// The returned key drives hover, Highlight and OnBtn; an empty string means no button.
    /// </summary>
    string Hit(Point p)
    {
        if (bPlay.Contains(p)) return "play";
        if (bOpt.Contains(p)) return "opt";
        if (bSup.Contains(p)) return "sup";
        if (bWeb.Contains(p)) return "web";
        return "";
    }

    /// <summary>
    /// A folder taken from the registry or found by the scan is returned as it is; only the exe
    /// folder is trimmed.
    /// </summary>
    string FindClient()
    {
        var d = AppDomain.CurrentDomain.BaseDirectory;
        // BaseDirectory ends with a separator, so it is trimmed, but not from a drive root. The
        // registry value is returned as stored.
        if (File.Exists(Path.Combine(d, "Wow.exe"))) return d == Path.GetPathRoot(d) ? d : d.TrimEnd(Path.DirectorySeparatorChar);
        try
        {
            // A stored folder is used only if Wow.exe is still there; any registry error falls
            // through to the scan.
            using (var k = Registry.CurrentUser.OpenSubKey(RegKey))
                if (k != null)
                {
                    var v = k.GetValue("ClientDir") as string;
                    if (v != null && File.Exists(Path.Combine(v, "Wow.exe"))) return v;
                }
        }
        catch { }
        var scanned = ScanForClient();
        if (scanned != null) SaveClient(scanned);      // cache the find so next time is instant
        return scanned;
    }

    // True if this folder holds the 3.0.2 client
    // (Wow.exe build 9056 + Data folder).
    static bool IsClient9056(string dir)
    {
        try
        {
            var exe = Path.Combine(dir, "Wow.exe");
            // FilePrivatePart is the fourth field of the file version, so 3.0.2.9056 gives 9056;
            // any other build is rejected even if Data exists.
            if (!File.Exists(exe) || FileVersionInfo.GetVersionInfo(exe).FilePrivatePart != 9056) return false;
            return Directory.Exists(Path.Combine(dir, "Data"));
        }
        catch { return false; }
    }

    // Looks for an existing 3.0.2 client anywhere obvious: common folders plus
    // the root of every fixed drive, each with two levels of subfolders.
    static string ScanForClient()
    {
        // Roots are searched in list order and the first match wins, so common folders beat drive
        // roots. A folder can appear twice, for example a profile folder that is also scanned
        // under its drive, and is just checked again.
        var roots = new List<string>();
        var futureRoots = new[] {
            Environment.SpecialFolder.Desktop, Environment.SpecialFolder.Personal,
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.UserProfile };
        foreach (var sf in futureRoots)
            try { roots.Add(Environment.GetFolderPath(sf)); } catch { }
        try { roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")); } catch { }
        try
        {
            foreach (var di in DriveInfo.GetDrives())
                if (di.DriveType == DriveType.Fixed && di.IsReady) roots.Add(di.RootDirectory.FullName);
        }
        catch { }

        foreach (var p in roots)
        {
            if (string.IsNullOrEmpty(p) || !Directory.Exists(p)) continue;
            try
            {
                if (IsClient9056(p)) return p == Path.GetPathRoot(p) ? p : p.TrimEnd('\\');
                foreach (var sub in Directory.GetDirectories(p))
                {
                    if (IsClient9056(sub)) return sub;
                    var n = Path.GetFileName(sub).ToLower();
                    // Each child is tested before this skip, so only the grandchildren of these
                    // system folders are passed over. Depth stops at two: D:\Games\WotLK is found,
                    // D:\Games\Old\WotLK is not.
                    if (n.StartsWith("$") || n == "windows" || n == "appdata" || n == "system volume information") continue;
                    try
                    {
                        foreach (var inner in Directory.GetDirectories(sub))
                            if (IsClient9056(inner)) return inner;
                    }
                    catch { }
                }
            }
            catch { }
        }
        return null;
    }

    void SaveClient(string d)
    {
        // CreateSubKey opens the key or creates it; a failed write only means the next start
        // repeats the search.
        try { using (var k = Registry.CurrentUser.CreateSubKey(RegKey)) k.SetValue("ClientDir", d); }
        catch { }
    }

    void CheckRealm()
    {
        new Thread(() =>
        {
            // Starts as offline, so a timeout, a refused connection or a DNS error all report
            // offline; 0 is seen only before the first probe ends.
            int s = 2;
            try
            {
                using (var c = new TcpClient())
                {
                    // Port 3724 is the realm's login port; the wait is capped at 3 seconds and
                    // disposing the client closes any pending attempt.
                    var ar = c.BeginConnect(Realm, 3724, null, null);
                    if (ar.AsyncWaitHandle.WaitOne(3000) && c.Connected) s = 1;
                }
            }
            catch { }
            realmState = s;
            // The catch covers a form whose handle is already gone when the probe finishes.
            try { BeginInvoke(new Action(Invalidate)); } catch { }
        }) { IsBackground = true }.Start();
    }

    void OnBtn(string h)
    {
        if (h == "web") { Browse("https://gamerealm.example/"); return; }
        if (h == "sup") { Browse("https://discord.gg/INVITE_CODE"); return; }
        // Ignored while busy so the target folder cannot change under a running install.
        if (h == "opt" && !busy)
        {
            var fb = new FolderBrowserDialog
            {
                Description = "Choose where to install the game (25 GB free needed), or the folder that already contains Wow.exe."
            };
            if (fb.ShowDialog() != DialogResult.OK) return;
            // A folder that already holds Wow.exe is adopted. Otherwise the game installs into a
            // "Fentatra WotLK" subfolder of it.
            if (File.Exists(Path.Combine(fb.SelectedPath, "Wow.exe")))
            {
                clientDir = fb.SelectedPath; pending = null; SaveClient(clientDir);
            }
            else
            {
                // Clearing clientDir turns the Play button back into Install on the next paint.
                clientDir = null; pending = Path.Combine(fb.SelectedPath, "Fentatra WotLK");
            }
            statusText = "";
            Invalidate();
            return;
        }
        if (h == "play" && !busy)
        {
            if (clientDir != null) Play(); else Install();
        }
    }

    // Mono's Process.Start(url) can't open a URL on Unix, so xdg-open is called there.
    static void Browse(string u)
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", u); else Process.Start(u);
    }

    // Point the game at the Fentatra realm.
    void FixRealmlist(string dir)
    {
        // Overwrites only realmlist.wtf files that already exist in direct subfolders of Data;
        // none are created, and any error leaves the files as they were.
        try
        {
            foreach (var d in Directory.GetDirectories(Path.Combine(dir, "Data")))
            {
                var f = Path.Combine(d, "realmlist.wtf");
                if (File.Exists(f)) File.WriteAllText(f, "set realmlist play.gamerealm.example\r\nset patchlist play.gamerealm.example\r\nset portal eu\r\n");
            }
        }
        catch { }
    }

    // Patch update, then hand off to Launcher.exe (or Wow.exe).
    void Play()
    {
        // The process name has no ".exe", so this matches a running Wow.exe from any folder.
        if (Process.GetProcessesByName("Wow").Length > 0)
        {
            statusText = "World of Warcraft is already running. Close it, then press Play.";
            Invalidate();
            return;
        }
        // Once an update has failed, every later Play in this session skips updating.
        if (skipUpdate) { StartGame(); return; }
        busy = true; progress = 0;
        statusText = "Checking for updates...";
        Invalidate();
        // Copied to a local so the worker uses the folder that was current when Play was pressed.
        string dir = clientDir;
        new Thread(() =>
        {
            string err = null;
            try { UpdatePatches(dir); }
            catch (Exception ex) { err = ex.Message; }
            try
            {
                // Completion runs on the UI thread because StartGame calls Close. busy is cleared
                // first, so Close does not bring up the cancel prompt.
                BeginInvoke(new Action(() =>
                {
                    busy = false; progress = -1;
                    if (err == null) StartGame();
                    else { skipUpdate = true; statusText = "Could not update the Fentatra patch (" + err + "). Press Play to start anyway."; Invalidate(); }
                }));
            }
            catch { }
        }) { IsBackground = true }.Start();
    }

    // Keep the game in a sane display mode by rewriting the window and
    // resolution config values before every launch.
    void EnsureSafeGraphics(string dir)
    {
        try
        {
            var wtf = Path.Combine(dir, "WTF");
            Directory.CreateDirectory(wtf);
            var cfg = Path.Combine(wtf, "Config.wtf");
            var desktop = Screen.PrimaryScreen.Bounds;
            var want = new Dictionary<string, string>
            {
                { "gxWindow", "1" },                                   // windowed
                { "gxMaximize", "1" },                                 // maximized
                { "gxResolution", desktop.Width + "x" + desktop.Height },
                { "gxRefresh", "60" }
            };
            var lines = new List<string>();
            if (File.Exists(cfg)) lines.AddRange(File.ReadAllLines(cfg));
            foreach (var kv in want)
            {
                var line = "SET " + kv.Key + " \"" + kv.Value + "\"";
                // The trailing space keeps gxWindow from matching a longer key such as gxWindowX;
                // the match ignores case and only the first matching line is replaced, others
                // stay. Example: SET gxResolution "1024x768" becomes the primary screen size, such
                // as "1920x1080".
                int idx = lines.FindIndex(l =>
                    l.TrimStart().StartsWith("SET " + kv.Key + " ", StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) lines[idx] = line; else lines.Add(line);
            }
            // Written back with CRLF endings whether or not the file existed; keys not found were
            // appended at the end.
            File.WriteAllText(cfg, string.Join("\r\n", lines) + "\r\n");
        }
        catch { }
    }

    void StartGame()
    {
        // Both steps swallow their own errors, so a read-only folder still lets the game start.
        FixRealmlist(clientDir);
        EnsureSafeGraphics(clientDir);
        try
        {
            var l = Path.Combine(clientDir, "Launcher.exe");
            // The launcher is preferred and Wow.exe is the fallback; both start in the client
            // folder.
            if (!File.Exists(l)) l = Path.Combine(clientDir, "Wow.exe");
            Process.Start(new ProcessStartInfo(l) { WorkingDirectory = clientDir });
            Close();
        }
        catch (Exception ex)
        {
            statusText = "Could not start the game: " + ex.Message;
            Invalidate();
        }
    }

    // ----- file updates (manifest driven) -----

    static string Sha(string file)
    {
        // Lowercase hex with no dashes, the same form as ZipSha and the manifest hashes lowercased
        // at parse time.
        using (var fs = File.OpenRead(file))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLower();
    }

    static WebClient Web()
    {
        var w = new WebClient();
        w.Headers[HttpRequestHeader.UserAgent] = Agent;
        return w;
    }

    void UpdatePatches(string dir)
    {
        string m;
        // The ticks query string makes each request URL unique so an HTTP cache cannot serve an
        // old manifest.
        using (var w = Web()) m = w.DownloadString(ManifestUrl + "?t=" + DateTime.UtcNow.Ticks);
        // The trailing separator keeps a sibling such as C:\Game2 from passing a StartsWith test
        // for C:\Game.
        string root = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
        var lines = m.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // Each manifest line is path|sha256|url. Blank lines and lines starting with # are
            // skipped, lines with fewer than three fields are skipped, and extra fields are
            // ignored.
            var parts = line.Split('|');
            if (parts.Length < 3) continue;
            string rel = parts[0].Trim(), sha = parts[1].Trim().ToLower(), url = parts[2].Trim();
            // Only these forward-slash prefixes are accepted and the match is case-sensitive; a
            // path such as data/x is skipped.
            if (!rel.StartsWith("Data/") && !rel.StartsWith("Interface/AddOns/")) continue;
            if (!url.StartsWith(DownloadBase)) continue;
            string path = Path.GetFullPath(Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(root)) continue;       // must stay inside the game folder
            // A file whose hash already matches is left alone, so an up-to-date client downloads
            // nothing but the manifest.
            if (File.Exists(path) && Sha(path) == sha) continue;
            // Progress counts every non-empty line, comments included: the third of ten lines
            // gives 300.
            Tick("Updating " + Path.GetFileName(path) + "...", (i + 1) * 1000 / lines.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file is fetched beside its target and verified before the old copy is deleted,
            // so a failed or corrupt download never replaces a working file. A mismatch stops the
            // whole update, and files already replaced stay replaced.
            string part = path + ".download";
            using (var w = Web()) w.DownloadFile(url, part);
            if (Sha(part) != sha) { File.Delete(part); throw new Exception(Path.GetFileName(path) + " was corrupted"); }
            if (File.Exists(path)) File.Delete(path);
            File.Move(part, path);
        }
        Tick("Up to date.", 1000);
    }

    // ----- first install (resumable download + extract) -----

    void Install()
    {
        // Defaults to a subfolder of the launcher's own folder when no Options choice is pending.
        string dir = pending ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fentatra WotLK");
        busy = true; progress = 0; statusText = "Starting...";
        Invalidate();
        new Thread(() =>
        {
            try
            {
                Download(dir);
                // Only a completed download and extraction records the folder and saves it; the
                // error message asks for Install again, which resumes from the kept .part file.
                clientDir = dir; pending = null;
                SaveClient(dir);
                statusText = "Installed. Press Play to open the game launcher.";
            }
            catch (Exception ex)
            {
                statusText = "Error: " + ex.Message + " (press Install to resume)";
            }
            finally { busy = false; progress = -1; try { BeginInvoke(new Action(Invalidate)); } catch { } }
        }) { IsBackground = true }.Start();
    }

    void Tick(string m, int p)
    {
        statusText = m;
        // Clamped so rounding can never overfill the bar; the repaint is posted through
        // BeginInvoke so workers can call this.
        progress = Math.Min(1000, p);
        try { BeginInvoke(new Action(Invalidate)); } catch { }
    }

    void Download(string dir)
    {
        Directory.CreateDirectory(dir);
        string part = Path.Combine(dir, "Fentatra-WotLK-Client.zip.part");
        // A .part file of ZipSize bytes or more skips the network and goes straight to
        // verification, which happens after a failed extraction.
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (have < ZipSize)
        {
            var req = (HttpWebRequest)WebRequest.Create(ZipUrl);
            req.UserAgent = Agent;
            // Asks for the bytes from offset have onward. A 206 reply appends to the file; any
            // other success reply is treated as the whole file and Create truncates it.
            if (have > 0) req.AddRange(have);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var src = resp.GetResponseStream())
            using (var fs = new FileStream(part, resp.StatusCode == HttpStatusCode.PartialContent && have > 0 ? FileMode.Append : FileMode.Create))
            {
                // After truncation the file is empty, so the counters restart at zero instead of
                // the old length.
                if (fs.Length == 0) have = 0;
                var buf = new byte[128 * 1024];
                int n;
                var sw = Stopwatch.StartNew();
                long start = have, total = have;
                long lastTick = 0;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, n);
                    total += n;
                    // Updates are throttled to about two a second.
                    if (sw.ElapsedMilliseconds - lastTick > 500)
                    {
                        lastTick = sw.ElapsedMilliseconds;
                        // Counts only bytes from this session, so resumed bytes do not inflate the
                        // speed. Example: 8e9 bytes left at 2e7 bytes/s gives 8e9 / 2e7 / 60 =
                        // 6.7, shown as 6 minutes.
                        double rate = (total - start) / Math.Max(1, sw.Elapsed.TotalSeconds);   // bytes/sec
                        int eta = rate > 0 ? (int)((ZipSize - total) / rate / 60) : 0;
                        Tick(string.Format("Downloading {0:F2} / {1:F2} GB   {2:F1} MB/s   ~{3} min left",
                            total / 1e9, ZipSize / 1e9, rate / 1e6, eta),
                            (int)(total * 1000 / ZipSize));
                    }
                }
            }
        }
        Tick("Verifying download...", 1000);
        // A mismatch deletes the file, so the next Install downloads from the start.
        if (Sha(part) != ZipSha)
            { File.Delete(part); throw new Exception("download was corrupted and removed"); }
        using (var zip = ZipFile.OpenRead(part))
        {
            int i = 0, n = zip.Entries.Count;
            string root = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
            // Entries under this top folder lose that prefix, so the game lands directly in dir
            // rather than one level down.
            string top = "World of Warcraft" + Path.DirectorySeparatorChar;
            foreach (var e in zip.Entries)
            {
                var name = e.FullName.Replace('/', Path.DirectorySeparatorChar);
                if (name.StartsWith(top)) name = name.Substring(top.Length);
                // Directory entries end with a separator and the top folder itself becomes an
                // empty name; both are skipped because each file creates its own parent folders.
                if (name.Length > 0 && !name.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    string to = Path.GetFullPath(Path.Combine(dir, name));
                    // Entries whose path resolves outside dir, for example through .. segments,
                    // are dropped silently.
                    if (!to.StartsWith(root)) continue;      // must stay inside the install folder
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    e.ExtractToFile(to, true);
                }
                // Reports every fifth entry; n is at least 1 whenever this runs, so the division
                // is defined.
                if (++i % 5 == 0) Tick("Extracting " + i + " / " + n, i * 1000 / n);
            }
        }
        // Reached only after every entry extracted; if extraction throws, the verified zip stays
        // and the next Install re-verifies it and extracts again.
        File.Delete(part);
    }

    /// <summary>
    /// The buttons are only rectangles on the painted bar; hover is shown as a translucent warm
    /// fill over the hovered one.
    /// </summary>
    void Highlight(Graphics g, Rectangle r, string key)
    {
        if (hover == key)
            using (var b = new SolidBrush(Color.FromArgb(50, 255, 220, 120)))
                g.FillRectangle(b, r);
    }

    /// <summary>
    /// Everything is drawn at fixed pixel positions for the fixed-size window, from the fields
    /// workers update; the double-buffer styles set in the constructor prevent flicker.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(bg, 0, 0, W, TopH);
        g.DrawImage(bar, 0, TopH, W, 80);
        using (var tb = new SolidBrush(text))
        using (var gb = new SolidBrush(brown))
        using (var rule = new Pen(Color.FromArgb(140, 138, 106, 58)))
        {
            g.DrawString("Fentatra — Back to October 2008", fH1, gb, 24, 16);
            g.DrawLine(rule, 24, 48, W - 24, 48);
            g.DrawString("Welcome back. We are going back to patch 3.0.2 “Echoes of Doom” on the original client (build 9056), with Blizzlike 1x rates, and moving forward one patch at a time.",
                fBody, tb, new RectangleF(24, 58, W - 48, 50));
            g.DrawString("Open Beta", fH2, gb, 24, 110);
            g.DrawString("The realm is in beta, so expect bugs and please report them. New characters can start at level 70 with full gear: pick your spec and two professions on the character create screen.",
                fBody, tb, new RectangleF(24, 132, W - 48, 50));
            g.DrawString("How to connect", fH2, gb, 24, 186);
            // The help text switches with clientDir, so choosing a new folder in Options changes
            // it on the next paint.
            g.DrawString(clientDir != null
                ? "Press Play to open the game launcher, then Play again to start the game."
                : "Press Install to download the game (about 11.6 GB), then press Play.",
                fBody, tb, new RectangleF(24, 208, W - 48, 34));
            g.DrawString("Realmlist: play.gamerealm.example", fBody, tb, 24, 244);
            string rs = realmState == 1 ? "online" : realmState == 2 ? "offline" : "checking...";
            g.DrawString("Realm status: " + rs, fBody, tb, 24, 266);
            if (clientDir != null)
                g.DrawString("Game folder: " + clientDir, fSm, tb, new RectangleF(24, 300, W - 48, 30));
            else if (pending != null)
                g.DrawString("Will install to: " + pending, fSm, tb, new RectangleF(24, 300, W - 48, 30));
            if (progress >= 0)
            {
                var pr = new Rectangle(24, 346, W - 48, 16);
                using (var back = new SolidBrush(Color.FromArgb(90, 40, 20, 0))) g.FillRectangle(back, pr);
                using (var fill = new SolidBrush(Color.FromArgb(200, 160, 40, 16)))
                    g.FillRectangle(fill, pr.X, pr.Y, pr.Width * progress / 1000, pr.Height);
                g.DrawRectangle(rule, pr);
            }
            if (statusText != "") g.DrawString(statusText, fSm, gb, new RectangleF(24, 368, W - 48, 28));
        }
        Highlight(g, bOpt, "opt");
        Highlight(g, bSup, "sup");
        Highlight(g, bWeb, "web");
        Highlight(g, bPlay, "play");
        // dark backing behind the website link so it reads as a link
        using (var under = new SolidBrush(Color.FromArgb(12, 18, 28)))
            g.FillRectangle(under, bWeb.X + 6, bWeb.Y + 5, bWeb.Width - 12, bWeb.Height - 10);
        using (var gb = new SolidBrush(gold))
        using (var lf = new Font("Georgia", 9.5f, FontStyle.Bold))
            g.DrawString("Website", lf, gb, bWeb, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
        // With no client the Play area is covered and relabelled Install, or "..." while busy;
        // OnBtn sends the same click to Install.
        if (clientDir == null)
        {
            using (var under = new SolidBrush(Color.FromArgb(17, 26, 32)))
                g.FillRectangle(under, bPlay.X + 8, bPlay.Y + 14, bPlay.Width - 16, bPlay.Height - 28);
            using (var lf = new Font("Georgia", 13, FontStyle.Bold))
            using (var gb = new SolidBrush(gold))
            using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(busy ? "..." : "Install", lf, gb, bPlay, fmt);
        }
    }
}
