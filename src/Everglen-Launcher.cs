/*
 * Starts a local Node.js web server from a per-user install folder and opens its page in a
 * browser, refreshing that folder first when a newer package is published. Main compares the
 * remote version with the local one. It may ask a running server to shut down, then downloads and
 * unpacks a zip over the folder while keeping settings.json. It starts node only when nothing
 * answers HTTP on port 8787. A known browser is then opened in app-window mode, or the default
 * browser is used instead. All work runs on the UI thread, so Application.DoEvents calls between
 * steps keep the splash window alive, and any exception ends in a logged error dialog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class Program {
  // Dossier de téléchargement : EVERGLEN_DOWNLOADS s'il est défini
  static readonly string Downloads = Environment.GetEnvironmentVariable("EVERGLEN_DOWNLOADS") ?? "https://downloads.example/telecharger/";
  /// <summary>
  /// These rely on Downloads already being set, which holds because static fields initialise in
  /// textual order; they are computed once, so later changes to the variable have no effect.
  /// </summary>
  static readonly string UpdateUrl = Downloads + "launcher-update.json";
  static readonly string DefaultZipUrl = Downloads + "Everglen-Launcher.zip";
  const int Port = 8787;
  const string AppName = "Everglen";

  [STAThread]
  static void Main() {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // Set before any WebClient or HttpWebRequest is created so that HTTPS update checks negotiate
    // TLS 1.2.
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

    // The install root is both the target the update zip is unpacked into and the working
    // directory of the node server.
    string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName, "Launcher");
    string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName, "launcher.log");
    string bat = Path.Combine(root, "Start-Launcher.bat");
    string serverJs = Path.Combine(root, "server.js");
    string verFile = Path.Combine(root, "data", "update-channel.json");

    Form splash = null;
    try {
      Directory.CreateDirectory(Path.GetDirectoryName(logFile));
      Directory.CreateDirectory(root);
      Log(logFile, "=== démarrage ===");

      splash = ShowSplash("Préparation Everglen…");
      Application.DoEvents();

      // Runs before the server checks because an update may stop a running server and replace
      // server.js.
      EnsureInstalled(root, bat, verFile, logFile, splash);

      SetSplash(splash, "Démarrage…");
      if (!File.Exists(serverJs)) throw new Exception("Fichiers launcher incomplets (server.js manquant).");
      // Three cases: something already answers HTTP and is reused; the port is closed and node is
      // started; or the port accepts TCP but gives no usable reply, so a short grace wait is made
      // before failing.
      if (!HttpOk(Port)) {
        if (!PortOpen(Port)) {
          string node = FindNode(root);
          if (node == null) {
            SetSplash(splash, "Téléchargement de Node.js…");
            // The script is expected to place node.exe under _runtime, which is why FindNode is
            // called again afterwards.
            EnsureNode(root, logFile);
            node = FindNode(root);
          }
          if (node == null) throw new Exception("Node.js introuvable. Relance Everglen.exe une fois connecté à Internet.");
          string errLog = Path.Combine(root, "node-stderr.log");
          // Old stderr is removed so that any text shown in the failure dialog comes only from
          // this launch.
          try { if (File.Exists(errLog)) File.Delete(errLog); } catch {}
          // Both streams are redirected and drained by DrainToFile, since an unread redirected
          // pipe can block the child once its buffer fills.
          var psi = new ProcessStartInfo {
            FileName = node, Arguments = "\"server.js\"", WorkingDirectory = root,
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardError = true, RedirectStandardOutput = true
          };
          Process p = Process.Start(psi);
          if (p == null) throw new Exception("Impossible de démarrer le serveur Everglen.");
          try { p.EnableRaisingEvents = false; } catch {}
          DrainToFile(p.StandardOutput, Path.Combine(root, "node-stdout.log"));
          DrainToFile(p.StandardError, errLog);
          SetSplash(splash, "Ouverture…");
          // 60000 ms in 250 ms steps gives up to 240 polls, and each poll can itself take up to
          // 1.5 s on a timeout, so the real wait can be longer.
          if (!WaitHttp(Port, 60000)) {
            string errText = "";
            try { if (File.Exists(errLog)) errText = File.ReadAllText(errLog, Encoding.UTF8); } catch {}
            // Only the first 400 characters of stderr are added to the dialog text.
            if (errText.Length > 400) errText = errText.Substring(0, 400);
            throw new Exception("Le launcher n'a pas démarré (port " + Port + ")." + (string.IsNullOrWhiteSpace(errText) ? "" : "\n\n" + errText.Trim()));
          }
        } else {
          if (!WaitHttp(Port, 8000))
            throw new Exception("Le port " + Port + " est occupé mais Everglen ne répond pas.\n" +
              "Ferme les anciennes fenêtres Everglen / Node puis réessaie.");
        }
      }

      string url = "http://127.0.0.1:" + Port + "/";
      // A null result selects the default-browser branch below.
      string exe = FindAppBrowser();
      if (exe != null) {
        string prof = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName, "AppProfile");
        Directory.CreateDirectory(prof);
        Log(logFile, "open " + url + " via " + exe);
        // App mode with its own user-data-dir starts a separate browser instance in a chromeless
        // 1180x780 window, not a tab in the user's normal profile.
        Process.Start(new ProcessStartInfo {
          FileName = exe,
          Arguments = string.Format("--app={0} --user-data-dir=\"{1}\" --window-size=1180,780 --disable-extensions --no-first-run", url, prof),
          UseShellExecute = false
        });
      } else {
        Log(logFile, "open " + url + " via navigateur par défaut");
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
      }

      if (splash != null) { splash.Close(); splash.Dispose(); splash = null; }
    } catch (Exception ex) {
      // The log gets the full exception with its stack, while the dialog shows only the message
      // and the log path.
      Log(logFile, "ERR " + ex);
      try { if (splash != null) { splash.Close(); splash.Dispose(); } } catch {}
      MessageBox.Show(
        "Impossible de lancer Everglen.\n\n" + ex.Message +
        "\n\nLog : " + logFile,
        AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }

  // Lit stdout/stderr du processus serveur : thread de premier plan, le processus reste tant que le serveur tourne.
  static void DrainToFile(StreamReader reader, string path) {
    // ReadToEnd blocks until the server closes the stream, so the file is written in one append at
    // the end rather than line by line.
    new Thread(delegate() {
      try {
        string s = reader.ReadToEnd();
        if (!string.IsNullOrEmpty(s)) File.AppendAllText(path, s, Encoding.UTF8);
      } catch {}
    }).Start();
  }

  // ---- Splash dans l'id\u00e9e : octogone dor\u00e9 + emblème + \u00e9tat en italique ----
  internal static Form ShowSplash(string text) {
    // Show is non-modal, and DoEvents lets the form paint once before the caller goes on with
    // blocking work on this thread.
    var f = new SplashForm(AppName, text);
    f.Show();
    Application.DoEvents();
    return f;
  }
  internal static void SetSplash(Form splash, string text) {
    // A null or disposed splash is ignored, and a form that is not a SplashForm only gets a
    // message pump.
    if (splash == null || splash.IsDisposed) return;
    try {
      var sp = splash as SplashForm;
      if (sp != null) sp.Status = text;
      Application.DoEvents();
    } catch {}
  }
  static void EnsureInstalled(string root, string bat, string verFile, string logFile, Form splash) {
    // A failed remote fetch yields 0.0.0, so an offline start updates only when the batch file or
    // the local version is missing, and the download then throws into Main's handler.
    string remote = FetchVersion(UpdateUrl);
    string local = ReadLocalVersion(verFile);
    // Example: local 1.2.0 and remote 1.3 parse to [1,2,0] and [1,3]; the second parts differ and
    // 3 > 2, so an update is needed.
    bool need = !File.Exists(bat) || string.IsNullOrEmpty(local) || CompareVer(remote, local) > 0;
    Log(logFile, "local=" + local + " remote=" + remote + " need=" + need);
    if (!need) return;

    SetSplash(splash, "Mise à jour Everglen " + remote + "…");
    // Arr\u00eater le serveur avant d'\u00e9craser les fichiers
    if (HttpOk(Port)) {
      try {
        using (var wc = new WebClient()) {
          wc.Headers.Add("User-Agent", "EverglenApp/1.3");
          // Errors from the shutdown request are ignored, and the following wait of up to 32
          // checks at 250 ms is not checked, so extraction goes ahead even if the port stays open.
          wc.UploadString("http://127.0.0.1:" + Port + "/api/shutdown", "POST", "");
        }
      } catch {}
      WaitPortClosed(Port, 8000);
    }
    // zip : lu depuis launcher-update.json ou repli
    string zipUrl = ResolveZipUrl(UpdateUrl);
    Log(logFile, "download " + zipUrl);
    // The temp file name is fixed, and DownloadFile overwrites any copy left there.
    string tmp = Path.Combine(Path.GetTempPath(), "Everglen-Launcher.zip");
    using (var wc = new WebClient()) {
      wc.Headers.Add("User-Agent", "EverglenApp/1.3");
      wc.DownloadFile(zipUrl, tmp);
    }
    ExtractZip(tmp, root);
    try { File.Delete(tmp); } catch {}
    Log(logFile, "install OK " + remote);
  }

  static void EnsureNode(string root, string logFile) {
    string ps = Path.Combine(root, "outils", "Ensure-Node.ps1");
    // Without the script nothing is attempted, leaving Main to report that node was not found.
    if (!File.Exists(ps)) { Log(logFile, "Ensure-Node.ps1 manquant"); return; }
    var psi = new ProcessStartInfo {
      FileName = "powershell.exe",
      Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + ps + "\"",
      WorkingDirectory = root,
      UseShellExecute = false,
      CreateNoWindow = true
    };
    using (Process p = Process.Start(psi)) {
      // Waits at most 180 s; on timeout the script is left running, and success is judged only by
      // whether node.exe now exists.
      if (p != null) p.WaitForExit(180000);
    }
    Log(logFile, "EnsureNode done exists=" + File.Exists(Path.Combine(root, "_runtime", "node.exe")));
  }
  static string FindNode(string root) {
    // The bundled runtime wins over a system install; otherwise the first line printed by
    // where.exe is used if it names an existing file, and a null or blank line gives null.
    string local = Path.Combine(root, "_runtime", "node.exe");
    if (File.Exists(local)) return local;
    try {
      var psi = new ProcessStartInfo { FileName = "where.exe", Arguments = "node", UseShellExecute = false,
        RedirectStandardOutput = true, CreateNoWindow = true };
      using (Process p = Process.Start(psi)) {
        string line = p.StandardOutput.ReadLine();
        p.WaitForExit(5000);
        if (!string.IsNullOrWhiteSpace(line) && File.Exists(line.Trim())) return line.Trim();
      }
    } catch {}
    return null;
  }
  static string FindAppBrowser() {
    string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
    string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    // Each browser is tried in list order across the 32-bit program files, program files and
    // per-user folders, in that order, and the first existing executable wins.
    string[][] tries = new string[][] {
      new[] { "Microsoft", "Edge", "Application", "msedge.exe" },
      new[] { "Google", "Chrome", "Application", "chrome.exe" },
      new[] { "BraveSoftware", "Brave-Browser", "Application", "brave.exe" },
      new[] { "Vivaldi", "Application", "vivaldi.exe" }
    };
    foreach (var t in tries) {
      foreach (string baseDir in new[] { pf86, pf, lad }) {
        if (string.IsNullOrEmpty(baseDir)) continue;
        // Path.Combine over the array joins its parts into one relative path below baseDir.
        string candidate = Path.Combine(baseDir, Path.Combine(t));
        if (File.Exists(candidate)) return candidate;
      }
    }
    // Checked only after every entry above fails, and only under the per-user programs folder.
    string opera = Path.Combine(lad, "Programs", "Opera", "opera.exe");
    if (File.Exists(opera)) return opera;
    return null;
  }
  static bool PortOpen(int port) {
    try {
      using (var c = new TcpClient()) {
        // The async connect lets the probe give up after 400 ms instead of waiting for the default
        // connect timeout; a refused connection throws from EndConnect and counts as closed.
        IAsyncResult r = c.BeginConnect("127.0.0.1", port, null, null);
        if (!r.AsyncWaitHandle.WaitOne(400)) return false;
        c.EndConnect(r);
        return true;
      }
    } catch { return false; }
  }
  static bool WaitPortClosed(int port, int ms) {
    // ms is split into 250 ms steps with at least one, e.g. 8000 gives 32, and a final probe after
    // the loop decides the result.
    int steps = Math.Max(1, ms / 250);
    for (int i = 0; i < steps; i++) { if (!PortOpen(port)) return true; Thread.Sleep(250); }
    return !PortOpen(port);
  }
  static bool HttpOk(int port) {
    try {
      var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/");
      req.Timeout = 1500; req.ReadWriteTimeout = 1500; req.UserAgent = "EverglenApp/1.3";
      // A returned response with status below 500 counts as up; refused connections, 1.5 s
      // timeouts and statuses that GetResponse reports by throwing all count as down.
      using (var resp = (HttpWebResponse)req.GetResponse()) return (int)resp.StatusCode < 500;
    } catch { return false; }
  }
  static bool WaitHttp(int port, int ms) {
    int steps = Math.Max(1, ms / 250);
    for (int i = 0; i < steps; i++) {
      if (HttpOk(port)) return true;
      Thread.Sleep(250);
      // Pumping messages between polls keeps the splash animation and dragging alive during the
      // wait.
      Application.DoEvents();
    }
    return false;
  }
  static void Log(string path, string line) {
    // Every error is swallowed, so a locked or unwritable log file cannot break startup.
    try { File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine, Encoding.UTF8); } catch {}
  }

  static string FetchVersion(string url) {
    try {
      string j = FetchJson(url);
      // The first "version" string value is taken by regex rather than a JSON parser; a missing
      // key or any network error gives 0.0.0.
      var m = Regex.Match(j, "\"version\"\\s*:\\s*\"([^\"]+)\"");
      return m.Success ? m.Groups[1].Value : "0.0.0";
    } catch { return "0.0.0"; }
  }

  /// R\u00e9sout l'URL du zip \u00e0 partir de launcher-update.json (distribution)
  static string ResolveZipUrl(string updateUrl) {
    try {
      string j = FetchJson(updateUrl);
      // The update JSON is fetched again here. An absolute http or https value is used as is;
      // anything else is taken as relative to Downloads, e.g. "/pkg/a.zip" becomes Downloads +
      // "pkg/a.zip". No match or any error falls back to DefaultZipUrl.
      var m = Regex.Match(j, "\"zip\"\\s*:\\s*\"([^\"]+)\"");
      if (m.Success) {
        string z = m.Groups[1].Value.Trim();
        if (z.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            z.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return z;
        return Downloads + z.TrimStart('/');
      }
    } catch {}
    return DefaultZipUrl;
  }
  static string FetchJson(string url) {
    using (var wc = new WebClient()) {
      wc.Headers.Add("User-Agent", "EverglenApp/1.3");
      // UTF-8 decoding is set explicitly instead of relying on the WebClient default.
      wc.Encoding = Encoding.UTF8;
      return wc.DownloadString(url);
    }
  }
  static string ReadLocalVersion(string path) {
    // An empty string, not 0.0.0, marks a missing or unreadable local version, and EnsureInstalled
    // treats empty as needing an install.
    try { if (!File.Exists(path)) return ""; string j = File.ReadAllText(path, Encoding.UTF8);
      var m = Regex.Match(j, "\"version\"\\s*:\\s*\"([^\"]+)\""); return m.Success ? m.Groups[1].Value : ""; }
    catch { return ""; }
  }
  /// <summary>
  /// Returns negative, zero or positive like CompareTo, padding the shorter version with zeros: 2.0
  /// against 2 compares [2,0] with [2] and gives 0, while 1.10 against 1.9 is positive because 10
  /// &gt; 9.
  /// </summary>
  static int CompareVer(string a, string b) {
    int[] pa = Parse(a), pb = Parse(b);
    int n = Math.Max(pa.Length, pb.Length);
    for (int i = 0; i < n; i++) {
      int x = i < pa.Length ? pa[i] : 0, y = i < pb.Length ? pb[i] : 0;
      if (x != y) return x.CompareTo(y);
    }
    return 0;
  }
  static int[] Parse(string v) {
    if (string.IsNullOrEmpty(v)) return new[] { 0 };
    // A leading v or V is dropped, and any part that is not a plain integer, such as 1-beta,
    // becomes 0 because TryParse sets t to zero on failure; null or empty gives [0].
    v = v.TrimStart('v', 'V');
    string[] parts = v.Split('.');
    int[] o = new int[parts.Length];
    for (int i = 0; i < parts.Length; i++) { int t; int.TryParse(parts[i], out t); o[i] = t; }
    return o;
  }

  /// <summary>Extrait le zip en aplatissant un \u00e9ventuel dossier unique.</summary>
  static void ExtractZip(string zipPath, string destRoot) {
    // A fresh uniquely named folder keeps ExtractToDirectory from failing on existing files, since
    // it does not overwrite.
    string temp = Path.Combine(Path.GetTempPath(), "EverglenExtract_" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(temp);
    try {
      ZipFile.ExtractToDirectory(zipPath, temp);
      string src = temp;
      string[] subs = Directory.GetDirectories(temp);
      string[] files = Directory.GetFiles(temp);
      // A single top-level folder with no loose files is unwrapped, so a zip packed inside a
      // folder lands in the same place as a flat one.
      if (subs.Length == 1 && files.Length == 0) src = subs[0];
      string settingsPath = Path.Combine(destRoot, "data", "settings.json");
      string backup = null;
      // Saving settings.json aside and restoring it after CopyAll keeps the existing file whatever
      // the archive contains.
      if (File.Exists(settingsPath)) {
        backup = Path.GetTempFileName();
        File.Copy(settingsPath, backup, true);
      }
      CopyAll(src, destRoot);
      if (backup != null && File.Exists(backup)) {
        Directory.CreateDirectory(Path.Combine(destRoot, "data"));
        File.Copy(backup, settingsPath, true);
        try { File.Delete(backup); } catch {}
      }
    } finally {
      // The extraction folder is removed even when extraction or copying throws, and the exception
      // still reaches the caller.
      try { Directory.Delete(temp, true); } catch {}
    }
  }

  static void CopyAll(string from, string to) {
    Directory.CreateDirectory(to);
    foreach (string f in Directory.GetFiles(from)) {
      string name = Path.GetFileName(f);
      // Skips settings.json in any destination whose path ends with data, compared without case,
      // at any depth.
      if (name.Equals("settings.json", StringComparison.OrdinalIgnoreCase) && to.EndsWith("data", StringComparison.OrdinalIgnoreCase)) {
        continue;
      }
      File.Copy(f, Path.Combine(to, name), true);
    }
    foreach (string d in Directory.GetDirectories(from)) {
      string name = Path.GetFileName(d);
      // _runtime and dist folders from the archive are never copied at any level; nothing is
      // deleted either, so files absent from the archive stay in the install folder.
      if (name.Equals("_runtime", StringComparison.OrdinalIgnoreCase) || name.Equals("dist", StringComparison.OrdinalIgnoreCase)) continue;
      CopyAll(d, Path.Combine(to, name));
    }
  }
}

/// <summary>Fenetre de chargement dans l'idee : octogone dore, embleme, etat en italique.</summary>
internal sealed class SplashForm : Form {
  static readonly Color GoldHi = Color.FromArgb(243, 220, 156);
  static readonly Color Gold = Color.FromArgb(224, 189, 114);
  static readonly Color GoldLo = Color.FromArgb(184, 147, 74);
  static readonly Color Parch = Color.FromArgb(217, 205, 180);
  static readonly Color Muted = Color.FromArgb(182, 154, 98);
  /// <summary>
  /// Corner cut in pixels, used for the window region and, reduced, for the drawn borders.
  /// </summary>
  const int Cut = 12;
  readonly Image crest;
  readonly System.Windows.Forms.Timer timer;
  readonly Font titleFont;
  readonly Font subFont;
  readonly Font statusFont;
  string status;
  /// <summary>
  /// Runs from 0 up to just below 1 and places the sweeping segment of the progress line.
  /// </summary>
  float phase;

  public SplashForm(string title, string text) {
    titleFont = new Font("Palatino Linotype", 22, FontStyle.Bold);
    subFont = new Font("Palatino Linotype", 8.5f, FontStyle.Regular);
    statusFont = new Font("Palatino Linotype", 10.5f, FontStyle.Italic);
    Text = title;
    status = text;
    FormBorderStyle = FormBorderStyle.None;
    StartPosition = FormStartPosition.CenterScreen;
    ClientSize = new Size(420, 340);
    TopMost = true;
    ShowInTaskbar = true;
    BackColor = Color.FromArgb(14, 9, 7);
    DoubleBuffered = true;
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    var gp = new GraphicsPath();
    // The region clips the borderless window itself, so the cut corners neither draw nor take
    // clicks.
    gp.AddPolygon(Octagon(new Rectangle(0, 0, ClientSize.Width, ClientSize.Height), Cut));
    Region = new Region(gp);
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
    try {
      using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("crest.png")) {
        // The image is copied into a new Bitmap so the resource stream can be disposed, since an
        // image from FromStream needs its stream open; a missing resource leaves crest null and no
        // emblem is drawn.
        if (s != null) using (var img = Image.FromStream(s)) crest = new Bitmap(img);
      }
    } catch { crest = null; }
    timer = new System.Windows.Forms.Timer { Interval = 30 };
    // Each 30 ms tick adds 0.012, so a full sweep takes about 84 ticks, nominally 2.5 s, before
    // wrapping to 0.
    timer.Tick += (o, e) => { phase = (phase + 0.012f) % 1f; Invalidate(); };
    timer.Start();
    // A left press releases mouse capture and sends the form the message for a press on its
    // caption, letting the borderless window be dragged.
    MouseDown += (o, e) => { if (e.Button == MouseButtons.Left) { Capture = false; var m = Message.Create(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); WndProc(ref m); } };
  }

  public string Status {
    get { return status; }
    // Invalidate only queues a repaint; SetSplash pumps messages so the new text shows while the
    // caller is busy.
    set { status = value; Invalidate(); }
  }

  /// <summary>
  /// Returns eight points clockwise from the top edge, with each corner cut c pixels along both
  /// sides.
  /// </summary>
  static Point[] Octagon(Rectangle r, int c) {
    return new[] {
      new Point(r.Left + c, r.Top), new Point(r.Right - c, r.Top),
      new Point(r.Right, r.Top + c), new Point(r.Right, r.Bottom - c),
      new Point(r.Right - c, r.Bottom), new Point(r.Left + c, r.Bottom),
      new Point(r.Left, r.Bottom - c), new Point(r.Left, r.Top + c)
    };
  }
  /// <summary>
  /// Fills a square rotated 45 degrees, with half-diagonal r, centred on (cx, cy).
  /// </summary>
  static void Diamond(Graphics g, Brush b, float cx, float cy, float r) {
    g.FillPolygon(b, new[] { new PointF(cx, cy - r), new PointF(cx + r, cy), new PointF(cx, cy + r), new PointF(cx - r, cy) });
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.SmoothingMode = SmoothingMode.AntiAlias;
    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
    int w = ClientSize.Width, h = ClientSize.Height;
    var bgRect = new Rectangle(0, 0, w, h);
    using (var bg = new LinearGradientBrush(bgRect, Color.FromArgb(42, 28, 20), Color.FromArgb(12, 8, 6), 90f)) {
      g.FillRectangle(bg, bgRect);
    }
    using (var gp = new GraphicsPath()) {
      // A soft glow near the top: alpha 70 at the ellipse centre, fading to fully transparent at
      // its edge.
      gp.AddEllipse(w / 2 - 170, -40, 340, 260);
      using (var pg = new PathGradientBrush(gp)) {
        pg.CenterColor = Color.FromArgb(70, 224, 160, 74);
        pg.SurroundColors = new[] { Color.FromArgb(0, 224, 160, 74) };
        g.FillPath(pg, gp);
      }
    }
    // The outer and inner borders are inset 1 and 7 px with smaller cuts so they follow the
    // clipped octagon edge.
    using (var border = new Pen(GoldLo, 1.5f)) g.DrawPolygon(border, Octagon(new Rectangle(1, 1, w - 3, h - 3), Cut - 1));
    using (var inner = new Pen(Color.FromArgb(110, GoldLo), 1f)) g.DrawPolygon(inner, Octagon(new Rectangle(7, 7, w - 15, h - 15), Cut - 4));
    int crestSize = 120;
    int crestY = 26;
    if (crest != null) g.DrawImage(crest, (w - crestSize) / 2, crestY, crestSize, crestSize);
    var titleFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
    var titleRect = new RectangleF(0, crestY + crestSize + 6, w, 40);
    using (var shadow = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
      g.DrawString("Kingdom Come", titleFont, shadow, new RectangleF(titleRect.X, titleRect.Y + 2, titleRect.Width, titleRect.Height), titleFmt);
    using (var fore = new SolidBrush(Color.FromArgb(240, 220, 168)))
      g.DrawString("Kingdom Come", titleFont, fore, titleRect, titleFmt);
    string tag = "D E L I V E R A N C E";
    float tagY = titleRect.Bottom + 8;
    // The measured tag width places the two short rules, each starting 10 px beyond half the text
    // width and running 26 px outward.
    SizeF tagSize = g.MeasureString(tag, subFont);
    using (var b = new SolidBrush(Muted)) g.DrawString(tag, subFont, b, new RectangleF(0, tagY - 8, w, 16), titleFmt);
    using (var line = new Pen(Color.FromArgb(140, Muted), 1f)) {
      float half = tagSize.Width / 2 + 10;
      g.DrawLine(line, w / 2 - half - 26, tagY, w / 2 - half, tagY);
      g.DrawLine(line, w / 2 + half, tagY, w / 2 + half + 26, tagY);
    }
    using (var sb = new SolidBrush(Parch))
      g.DrawString(status ?? "", statusFont, sb, new RectangleF(20, tagY + 18, w - 40, 26), titleFmt);
    float lineX1 = 80, lineW = w - 160, lineY = h - 38;
    using (var track = new SolidBrush(Color.FromArgb(150, 90, 70, 48)))
      g.FillRectangle(track, lineX1, lineY - 1, lineW, 3);
    // The segment is 32% of the track and moves from fully left of it at phase 0 to fully right at
    // phase 1; at the 420 px width lineW is 260, and at phase 0.5 segX is 168.4, drawn to 251.6.
    float segW = lineW * 0.32f;
    float segX = lineX1 - segW + (lineW + segW) * phase;
    // Clamping to the track hides the parts outside it, and nothing is drawn while the segment
    // lies wholly off the track.
    float drawX1 = Math.Max(lineX1, segX);
    float drawX2 = Math.Min(lineX1 + lineW, segX + segW);
    if (drawX2 > drawX1) {
      using (var seg = new LinearGradientBrush(new RectangleF(segX - 1, lineY - 1, segW + 2, 3), Color.FromArgb(0, Gold), GoldHi, 0f))
        g.FillRectangle(seg, drawX1, lineY - 1, (drawX2 - drawX1), 3);
      // The bright diamond marks the leading clipped edge of the segment.
      using (var d = new SolidBrush(GoldHi)) Diamond(g, d, drawX2, lineY + 0.5f, 5f);
    }
    using (var d2 = new SolidBrush(GoldLo)) {
      Diamond(g, d2, lineX1 - 8, lineY + 0.5f, 3.5f);
      Diamond(g, d2, lineX1 + lineW + 8, lineY + 0.5f, 3.5f);
    }
  }

  protected override void Dispose(bool disposing) {
    if (disposing) {
      // The timer is stopped before the fonts and emblem are disposed, so no tick requests a
      // repaint that would use them.
      timer.Stop();
      timer.Dispose();
      if (crest != null) crest.Dispose();
      titleFont.Dispose();
      subFont.Dispose();
      statusFont.Dispose();
    }
    base.Dispose(disposing);
  }
}
