/*
 * End-to-end tests that run Everglen.exe under mono against stub services and check what it
 * installs, logs, serves and opens. Each Launch fixture gets its own temporary data folder holding
 * a copy of stubs/launcher, a python update server on port 8780 and a symlinked stub chrome.exe.
 * The code counts each line of opened.log as one browser opening. The app under test answers on
 * port 8787, and Page and Shutdown reach it there. Call order per test is construct, optional
 * Serve, Run or RunToError, then Stop, with Dispose cleaning up in every case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Chaque test lance Everglen.exe avec mono comme stubs/run : son XDG_DATA_HOME, update-server.py
// sur une copie de stubs/launcher, EVERGLEN_DOWNLOADS, stubs/bin en tête du PATH, chrome.exe lié.
public sealed class Launch : IDisposable {
  /// <summary>
  /// FindRepo walks up from the test output folder one parent at a time until it finds a folder
  /// containing stubs.
  /// </summary>
  static readonly string Repo = FindRepo(AppContext.BaseDirectory);
  /// <summary>
  /// The folder above the test output folder names the build configuration, so
  /// tests/bin/Debug/&lt;tfm&gt;/ maps to src/bin/Debug/net48/Everglen.exe.
  /// </summary>
  static readonly string Exe = Path.Combine(Repo, "src", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48", "Everglen.exe");
  /// <summary>
  /// This folder becomes XDG_DATA_HOME and holds the dist copy, the install, the log and the chrome
  /// profile, and Dispose deletes it.
  /// </summary>
  public readonly string Data = Directory.CreateTempSubdirectory("everglen-").FullName;
  public string Dist => Path.Combine(Data, "dist", "Everglen-Launcher");
  public string Install => Path.Combine(Data, "Everglen", "Launcher");
  /// <summary>
  /// Returns an empty string until the launcher writes its log, so polling can start before the
  /// file exists.
  /// </summary>
  public string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
  string LogFile => Path.Combine(Data, "Everglen", "launcher.log");
  public string Opened => File.ReadAllText(OpenedLog);
  string OpenedLog => Path.Combine(Data, "Google", "Chrome", "Application", "opened.log");
  public int Opens => File.Exists(OpenedLog) ? File.ReadAllLines(OpenedLog).Length : 0;
  readonly List<Process> runs = new List<Process>();
  /// <summary>
  /// mono is the most recently started process, and runs keeps every started process for Stop and
  /// Dispose.
  /// </summary>
  Process serve, mono;

  /// <summary>
  /// The stub tree is copied under Dist with its relative paths kept, so the served files match
  /// stubs/launcher.
  /// </summary>
  public Launch(string version = "1.0.0") {
    string stub = Path.Combine(Repo, "stubs", "launcher");
    foreach (string f in Directory.GetFiles(stub, "*", SearchOption.AllDirectories)) {
      string to = Path.Combine(Dist, Path.GetRelativePath(stub, f));
      Directory.CreateDirectory(Path.GetDirectoryName(to));
      File.Copy(f, to);
    }
    SetVersion(version);
    string app = Path.Combine(Data, "Google", "Chrome", "Application");
    Directory.CreateDirectory(app);
    File.CreateSymbolicLink(Path.Combine(app, "chrome.exe"), Path.Combine(Repo, "stubs", "bin", "chrome.exe"));
  }

  static string FindRepo(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/')));
  /// <summary>
  /// Tests call Serve again after changing the version, so the new value is served.
  /// </summary>
  public void SetVersion(string v) => File.WriteAllText(Path.Combine(Dist, "data", "update-channel.json"), "{\"version\": \"" + v + "\"}");

  public void Serve() {
    // Stopping first ensures only one update server is bound to port 8780.
    StopServe();
    serve = Process.Start("python3", new[] { Path.Combine(Repo, "stubs", "update-server.py"), Dist, "8780" });
    // Waits at most 50 × 100 ms = 5 s for the port, without failing if it never opens.
    for (int i = 0; i < 50 && !PortOpen(8780); i++) Thread.Sleep(100);
  }
  public void StopServe() { if (serve != null) { serve.Kill(); serve.WaitForExit(); serve = null; } }

  public void Start() {
    // UseShellExecute must be false for the Environment settings below to apply.
    var psi = new ProcessStartInfo("mono", "\"" + Exe + "\"") { UseShellExecute = false };
    psi.Environment["XDG_DATA_HOME"] = Data;
    psi.Environment["EVERGLEN_DOWNLOADS"] = "http://127.0.0.1:8780/";
    // Putting stubs/bin first means its commands are found before the system ones, using ':' as
    // the Unix PATH separator.
    psi.Environment["PATH"] = Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
    runs.Add(mono = Process.Start(psi));
  }
  // Lance et attend l'ouverture du navigateur ; Everglen.exe reste tant que le serveur qu'il a lancé tourne.
  public void Run() {
    // The count before starting lets a second or third Run detect a new line rather than an old
    // one.
    int opens = Opens;
    Start();
    var end = DateTime.Now.AddSeconds(120);
    while (Opens == opens && !mono.HasExited && DateTime.Now < end) Thread.Sleep(250);
    Assert.True(Opens > opens, "Everglen.exe n'a pas ouvert le launcher :\n" + Log);
  }
  // Arrête le serveur, attend la fin de chaque Everglen.exe lancé ; rend le premier code de sortie non nul.
  public int Stop() {
    // Everglen.exe exits only once the server it started stops, so the shutdown request comes
    // first.
    Shutdown();
    foreach (Process p in runs) {
      Assert.True(p.WaitForExit(10000), "Everglen.exe ne s'est pas arrêté :\n" + Log);
      // Returns the first nonzero code in start order, and later processes are left for Dispose.
      if (p.ExitCode != 0) return p.ExitCode;
    }
    return 0;
  }
  // Lance et attend la ligne ERR ; vérifie que le processus montre encore sa boîte de message.
  public string RunToError() {
    Start();
    var end = DateTime.Now.AddSeconds(150);
    while (!Log.Contains(" ERR ") && DateTime.Now < end) Thread.Sleep(250);
    // The extra second lets the next assertion catch a process that exits right after logging.
    Thread.Sleep(1000);
    Assert.False(mono.HasExited, "Everglen.exe s'est arrêté sans montrer l'erreur");
    // Kill(true) also ends the processes this one started.
    mono.Kill(true);
    mono.WaitForExit();
    string log = Log;
    Assert.Contains(" ERR ", log);
    return log.Substring(log.IndexOf(" ERR ", StringComparison.Ordinal));
  }

  public static string Page() {
    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
      return http.GetStringAsync("http://127.0.0.1:8787/").Result;
  }
  public static void Shutdown() {
    // Errors are ignored so Shutdown also works when nothing listens, and it then waits up to 5 s
    // for 8787 to close.
    try { using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) }) http.PostAsync("http://127.0.0.1:8787/api/shutdown", null).Wait(); } catch {}
    for (int i = 0; i < 50 && PortOpen(8787); i++) Thread.Sleep(100);
  }
  public static bool PortOpen(int port) {
    try { using (var c = new TcpClient()) { c.Connect("127.0.0.1", port); return true; } } catch { return false; }
  }

  public void Dispose() {
    // Each cleanup step ignores failures so the remaining steps still run.
    foreach (Process p in runs) try { if (!p.HasExited) p.Kill(true); } catch {}
    StopServe();
    Shutdown();
    try { Directory.Delete(Data, true); } catch {}
  }
}

public class LauncherTests {
  [Fact]
  public void FirstStartInstallsStartsNodeAndOpensTheAppWindow() {
    using (var l = new Launch()) {
      // Appends request logging to the served server.js so the last assertion can read the
      // requests from node-stdout.log.
      File.AppendAllText(Path.Combine(l.Dist, "server.js"), "\nserver.on('request', req => console.log(req.method + ' ' + req.url));\n");
      l.Serve();
      l.Run();
      Assert.DoesNotContain(" ERR ", l.Log);
      Assert.True(File.Exists(Path.Combine(l.Install, "server.js")));
      Assert.False(File.Exists(Path.Combine(l.Install, "data", "settings.json")));
      Assert.True(File.Exists(Path.Combine(l.Install, "_runtime", "node.exe")));
      Assert.Contains("Everglen 1.0.0", Launch.Page());
      Assert.Contains("--app=http://127.0.0.1:8787/ --user-data-dir=" + Path.Combine(l.Data, "Everglen", "AppProfile"), l.Opened);
      Assert.Equal(0, l.Stop());
      Assert.Contains("GET /\nGET /\nPOST /api/shutdown", File.ReadAllText(Path.Combine(l.Install, "node-stdout.log")));
    }
  }

  [Fact]
  public void NewerVersionStopsTheServerAndUpdatesKeepingSettings() {
    // Going from 1.9.0 to 1.10.0 requires a numeric comparison, because as strings "1.10.0" sorts
    // below "1.9.0".
    using (var l = new Launch("1.9.0")) {
      l.Serve();
      l.Run();
      string settings = Path.Combine(l.Install, "data", "settings.json");
      File.WriteAllText(settings, "{\"langue\": \"de\"}");
      l.SetVersion("1.10.0");
      l.Serve();
      l.Run();
      Assert.Contains("Everglen 1.10.0", Launch.Page());
      Assert.Equal("{\"langue\": \"de\"}", File.ReadAllText(settings));
      // EnsureNode appears once in the log across both runs.
      Assert.Single(l.Log.Split('\n'), s => s.Contains("EnsureNode"));
      // The log length before the third run limits third to that run's output.
      int before = l.Log.Length;
      l.Run();
      string third = l.Log.Substring(before);
      Assert.Contains("local=1.10.0 remote=1.10.0 need=False", third);
      Assert.DoesNotContain("download", third);
      Assert.Equal(3, l.Opens);
      Assert.Contains("Everglen 1.10.0", Launch.Page());
      Assert.Equal(0, l.Stop());
    }
  }

  [Fact]
  public void InstalledLauncherStartsWhenTheDownloadServerIsDown() {
    using (var l = new Launch()) {
      l.Serve();
      l.Run();
      // Both the app and the update server are stopped, so the second run finds 8780 unreachable.
      Launch.Shutdown();
      l.StopServe();
      l.Run();
      Assert.Contains("local=1.0.0 remote=0.0.0 need=False", l.Log);
      Assert.Contains("Everglen 1.0.0", Launch.Page());
      Assert.Equal(2, l.Opens);
      Assert.Equal(0, l.Stop());
    }
  }

  [Theory]
  [InlineData(null, "WebException")]
  [InlineData("server.js", "server.js manquant")]
  [InlineData("outils/Ensure-Node.ps1", "Node.js introuvable", "Ensure-Node.ps1 manquant")]
  public void MissingPieceIsReported(string drop, string error, string logged = null) {
    using (var l = new Launch()) {
      if (drop != null) { File.Delete(Path.Combine(l.Dist, drop)); l.Serve(); }
      Assert.Contains(error, l.RunToError());
      if (logged != null) Assert.Contains(logged, l.Log);
    }
  }

  [Fact]
  public void ServerThatFailsReportsItsStderr() {
    using (var l = new Launch()) {
      // This server.js writes to stderr and exits with code 1 before listening.
      File.WriteAllText(Path.Combine(l.Dist, "server.js"), "console.error('panne au démarrage'); process.exit(1);");
      l.Serve();
      string err = l.RunToError();
      Assert.Contains("Le launcher n'a pas démarré (port 8787).", err);
      Assert.Contains("panne au démarrage", err);
    }
  }

  [Fact]
  public void HeldPortThatDoesNotAnswerIsReported() {
    using (var l = new Launch()) {
      // The listener holds 8787 but never accepts or answers, so the port is taken without
      // responding.
      var held = new TcpListener(System.Net.IPAddress.Loopback, 8787);
      held.Start();
      try {
        l.Serve();
        Assert.Contains("Le port 8787 est occupé", l.RunToError());
      } finally { held.Stop(); }
    }
  }
}
