/*
 * Checks the launcher from outside over HTTP and through its log: one instance per port, serving
 * site pages through a cache with offline fallbacks, and the watchdog that stops it. Each test
 * class uses its own Launcher and fresh ports, so xUnit can run the classes in parallel.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

public class StartTests
{
  [Fact]
  public void StartsOncePerPortAndMovesOffABusyPort()
  {
    using var l = new Launcher();
    int port = Launcher.FreePort();
    // Without a window, only pings or the watchdog govern the process lifetime.
    var first = l.Start(port, "--no-window");
    Assert.Equal(port, l.StartedPort());
    Assert.Equal("{\"app\":\"milavex\",\"v\":2}", Launcher.Get($"http://localhost:{port}/api/ping").Body);

    // Same Launcher and port, so this start finds the first instance already answering the ping.
    var second = l.Start(port, "--no-window");
    Assert.True(second.WaitForExit(10000), "a second start on an answering port exits");
    Assert.False(first.HasExited);
    Assert.Contains("milavex", Launcher.Get($"http://localhost:{port}/api/ping").Body);

    // A second Launcher has its own HOME and log, so StartedPort reads this start's line, not the
    // first one's.
    using var busy = new Launcher();
    int held = Launcher.FreePort();
    // A plain listener holds the port but never answers the ping, so the launcher must pick
    // another port.
    var holder = new TcpListener(IPAddress.Loopback, held);
    holder.Start();
    try {
      busy.Start(held, "--no-window");
      int moved = busy.StartedPort();
      Assert.NotEqual(held, moved);
      Assert.Contains("milavex", Launcher.Get($"http://localhost:{moved}/api/ping").Body);
    } finally { holder.Stop(); }
  }
}

public class PagesTests
{
  [Fact]
  public void ServesTheSitesPagesThroughTheCache()
  {
    using var l = new Launcher();
    l.Write("app/index.html", "INDEX1");
    l.Write("app/main.js", "JS1");
    // A name holding ".." is served by the site, but the launcher must refuse it below.
    l.Write("app/..b.js", "DOTS");
    l.Write("app/a b.js", "SPACE");
    l.Write("logo.png", "PNG1"); // only at /REL, not /app/REL
    int port = Launcher.FreePort();
    l.Start(port, "--no-window");
    l.StartedPort();
    string u = $"http://localhost:{port}";

    Assert.Equal((200, "text/html; charset=utf-8", "INDEX1"), Launcher.Get(u + "/"));
    // Paths that match no file fall back to index.html.
    Assert.Equal("INDEX1", Launcher.Get(u + "/profile/route").Body);
    Assert.Equal((200, "application/javascript; charset=utf-8", "JS1"), Launcher.Get(u + "/main.js"));
    Assert.Equal((200, "image/png", "PNG1"), Launcher.Get(u + "/logo.png"));

    l.Write("app/main.js", "JS2");
    l.Write("logo.png", "PNG2");
    Assert.Equal("JS2", Launcher.Get(u + "/main.js").Body);
    // main.js is fetched again and shows JS2, while logo.png stays at its cached PNG1.
    Assert.Equal("PNG1", Launcher.Get(u + "/logo.png").Body);

    // Unknown API paths and non-GET methods get JSON errors, not pages.
    Assert.Equal((404, "application/json; charset=utf-8", "{\"error\":\"notfound\"}"), Launcher.Get(u + "/api/x"));
    var post = new HttpRequestMessage(HttpMethod.Post, u + "/main.js") { Content = new StringContent("a=b", Encoding.UTF8) };
    Assert.Equal((405, "application/json; charset=utf-8", "{\"error\":\"method\"}"), Launcher.Send(post));

    // Mono resolves dot segments before ServeUi sees the path; ".." left in a name is refused.
    Assert.Equal(404, Launcher.Get(u + "/%2E%2Eb.js").Code);
    // A name with a space is refused as well.
    Assert.Equal(404, Launcher.Get(u + "/a%20b.js").Code);
  }

  [Fact]
  public void OfflineServesTheCacheThenTheV1FolderThenThe503Page()
  {
    using var l = new Launcher();
    l.Write("app/index.html", "INDEX1");
    l.Write("app/main.js", "JS1");
    int port = Launcher.FreePort();
    l.Start(port, "--no-window");
    l.StartedPort();
    string u = $"http://localhost:{port}";
    Assert.Equal("INDEX1", Launcher.Get(u + "/").Body);
    Assert.Equal("JS1", Launcher.Get(u + "/main.js").Body);

    // Stops the site so that later answers can only come from the cache or the v1 folder.
    l.SiteServer.Kill();
    l.SiteServer.WaitForExit();
    string v1 = Path.Combine(l.Home, "MILAVEX", "app");
    Directory.CreateDirectory(v1);
    File.WriteAllText(Path.Combine(v1, "old.js"), "V1");
    Assert.Equal("INDEX1", Launcher.Get(u + "/").Body);
    Assert.Equal("JS1", Launcher.Get(u + "/main.js").Body);
    // A file missing from the cache is taken from HOME/MILAVEX/app.
    Assert.Equal((200, "application/javascript; charset=utf-8", "V1"), Launcher.Get(u + "/old.js"));
    // Missing from both the cache and the v1 folder gives 404.
    Assert.Equal(404, Launcher.Get(u + "/gone.js").Code);

    // With the cached index gone and the site down, / gets a 503 page that reloads every 4 s.
    File.Delete(Path.Combine(l.Home, "MILAVEX", "cache", "index.html"));
    var down = Launcher.Get(u + "/");
    Assert.Equal(503, down.Code);
    Assert.Contains("http-equiv=refresh content=4", down.Body);
  }
}

public class WatchdogTests
{
  [Fact]
  public void ExitsWithNoWindowAndNoPing()
  {
    using var l = new Launcher();
    var p = l.Start(Launcher.FreePort(), "--no-window");
    l.StartedPort();
    // With no window and no ping, the launcher must exit after 90 s but within 150 s.
    Assert.False(p.WaitForExit(90000), "the first 60 s are a grace period");
    Assert.True(p.WaitForExit(60000));
    Assert.Contains("arrêt : plus aucune fenêtre ouverte", File.ReadAllText(l.LogFile));
  }
}
