/*
 * Test harness that runs the built launcher under mono with a temporary HOME and serves a
 * temporary folder as its site through stubs/serve.py. The usual order is Write the site files,
 * Start (which starts the site server on the first call), StartedPort to wait for the log's start
 * line, then Get or Send. Every process started through Run is recorded, so Dispose can kill those
 * still running and delete both temporary folders. The HTTP helpers are static and share one
 * HttpClient with a 60 s timeout.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

// Runs the built MILAVEX.exe under mono as a user would, with its own HOME and stand-ins.
sealed class Launcher : IDisposable
{
  /// <summary>
  /// Walks up from the test binaries' folder until src/MILAVEX.csproj exists.
  /// </summary>
  public static readonly string Repo = FindRepo();
  /// <summary>
  /// Each instance gets its own HOME, so logs and caches never mix between launchers.
  /// </summary>
  public readonly string Home = Directory.CreateTempSubdirectory("milavex").FullName;
  public readonly string Site = Directory.CreateTempSubdirectory("site").FullName;
  public readonly int SitePort = FreePort();
  /// <summary>
  /// The launcher writes its log under HOME/MILAVEX.
  /// </summary>
  public string LogFile => Path.Combine(Home, "MILAVEX", "milavex-log.txt");
  public Process SiteServer;
  readonly List<Process> started = new();
  static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

  static string FindRepo()
  {
    var d = new DirectoryInfo(AppContext.BaseDirectory);
    while (!File.Exists(Path.Combine(d.FullName, "src", "MILAVEX.csproj"))) d = d.Parent;
    return d.FullName;
  }

  /// <summary>
  /// Binding port 0 lets the OS pick a free port; the listener is then stopped and the number
  /// returned.
  /// </summary>
  public static int FreePort()
  {
    var l = new TcpListener(IPAddress.Loopback, 0);
    l.Start();
    int p = ((IPEndPoint)l.LocalEndpoint).Port;
    l.Stop();
    return p;
  }

  /// <summary>
  /// rel may hold subfolders, e.g. "tracker/404.html"; missing parent folders are created first.
  /// </summary>
  public void Write(string rel, string text)
  {
    string f = Path.Combine(Site, rel);
    Directory.CreateDirectory(Path.GetDirectoryName(f));
    File.WriteAllText(f, text);
  }

  public Process Run(string file, string args, Action<ProcessStartInfo> env = null)
  {
    // Working from Repo lets relative paths such as stubs/serve.py and src/bin resolve.
    var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = Repo };
    env?.Invoke(psi);
    var p = Process.Start(psi);
    started.Add(p);
    return p;
  }

  public Process Serve(string folder, int port, string tls = "")
  {
    // tls is added as an extra argument; it is empty for plain HTTP.
    var p = Run("python3", $"stubs/serve.py \"{folder}\" {port} {tls}");
    // Tries a TCP connect up to 50 times, 200 ms apart (about 10 s), until the server accepts.
    for (int i = 0; i < 50; i++) {
      using (var c = new TcpClient()) try { c.Connect(IPAddress.Loopback, port); return p; } catch (SocketException) { }
      Thread.Sleep(200);
    }
    throw new Exception("stand-in did not start on " + port);
  }

  // Starts the launcher on `port`; more arguments such as --no-window follow. Returns the process.
  public Process Start(int port, string more, string programFiles = null)
  {
    // The site server is started only once per instance, so a second Start reuses it.
    SiteServer ??= Serve(Site, SitePort);
    return Run("mono", $"src/bin/Release/net48/MILAVEX.exe --port {port} --site http://127.0.0.1:{SitePort} {more}", psi => {
      // With HOME pointed at the temporary folder, the log and cache land under Home/MILAVEX.
      psi.Environment["HOME"] = Home;
      psi.Environment["MONO_IOMAP"] = "all";
      if (programFiles != null) psi.Environment["ProgramFiles"] = programFiles;
    });
  }

  // Waits for the start line of the log and returns the port that it names.
  public int StartedPort()
  {
    for (int i = 0; i < 100; i++) {
      // Matches the French start line, e.g. "démarrage v2 : port 5123" returns 5123; tries 100
      // times, 200 ms apart.
      var m = File.Exists(LogFile) ? Regex.Match(File.ReadAllText(LogFile), "démarrage v2 : port (\\d+)") : Match.Empty;
      if (m.Success) return int.Parse(m.Groups[1].Value);
      Thread.Sleep(200);
    }
    throw new Exception("no start line in the log");
  }

  public static (int Code, string Type, string Body) Send(HttpRequestMessage req)
  {
    using var r = Http.Send(req);
    // Type is null when the response has no Content-Type header.
    return ((int)r.StatusCode, r.Content.Headers.ContentType?.ToString(), r.Content.ReadAsStringAsync().Result);
  }

  public static (int Code, string Type, string Body) Get(string url) => Send(new HttpRequestMessage(HttpMethod.Get, url));

  public void Dispose()
  {
    foreach (var p in started) {
      // Kills only the processes still running; an InvalidOperationException from a process in a
      // bad state is ignored.
      try { if (!p.HasExited) { p.Kill(); p.WaitForExit(); } } catch (InvalidOperationException) { }
    }
    try { Directory.Delete(Home, true); Directory.Delete(Site, true); } catch (IOException) { }
  }
}
