/*
 * Drives the launcher with a real browser window, reading the browser's DevTools HTTP endpoint on
 * port 9333 to see open targets and to close the browser. The first test checks that an open
 * window keeps the launcher running and that the launcher exits once the browser is gone. The
 * second serves tracker pages over TLS and calls the launcher's /api/tracker endpoint, checking
 * the page text and each error code. Every test closes the browser in finally, so the fixed ports
 * are free for the next test.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Xunit;

// One class, so its tests run one at a time: DevTools port 9333 and the tracker's 8443 are fixed.
public class BrowserTests
{
  const string Tracker = "https://rocketleague.tracker.network/rocket-league/profile/";
  /// <summary>
  /// Passed as ProgramFiles to the launcher process, so that variable points at the repository's
  /// stubs folder.
  /// </summary>
  static readonly string Stubs = Path.Combine(Launcher.Repo, "stubs");

  /// <summary>
  /// Lists open DevTools targets with their URLs; throws HttpRequestException while nothing listens
  /// on 9333.
  /// </summary>
  static string Targets() => Launcher.Get("http://127.0.0.1:9333/json/list").Body;

  /// <summary>
  /// Polls up to 100 times, 200 ms apart (about 20 s), for a target whose URL is exactly the quoted
  /// root of the launcher's port; refused connections before the browser is up are ignored.
  /// </summary>
  static void WaitForWindow(int port)
  {
    for (int i = 0; i < 100; i++) {
      try { if (Targets().Contains($"\"http://localhost:{port}/\"")) return; } catch (HttpRequestException) { }
      Thread.Sleep(200);
    }
    throw new Exception("no window at localhost:" + port);
  }

  // Closes Chromium over DevTools and waits until port 9333 is free.
  static void CloseBrowser()
  {
    string v;
    // If the version endpoint does not answer, no browser is running and there is nothing to
    // close.
    try { v = Launcher.Get("http://127.0.0.1:9333/json/version").Body; } catch (HttpRequestException) { return; }
    using var c = new ClientWebSocket();
    // The webSocketDebuggerUrl is the browser-level endpoint, so Browser.close sent there closes
    // the whole browser, not one tab.
    c.ConnectAsync(new Uri(JsonDocument.Parse(v).RootElement.GetProperty("webSocketDebuggerUrl").GetString()), default).Wait();
    c.SendAsync(Encoding.UTF8.GetBytes("{\"id\":1,\"method\":\"Browser.close\"}"), WebSocketMessageType.Text, true, default).Wait();
    // Returns once the list endpoint refuses connections; after about 20 s it returns without an
    // error.
    for (int i = 0; i < 100; i++) {
      try { Targets(); } catch (HttpRequestException) { return; }
      Thread.Sleep(200);
    }
  }

  [Fact]
  public void WindowKeepsTheLauncherAliveUntilItCloses()
  {
    using var l = new Launcher();
    // The page has no script, so nothing pings the launcher; only the open window keeps it alive.
    l.Write("app/index.html", "<title>no ping</title>");
    int port = Launcher.FreePort();
    var p = l.Start(port, "", Stubs);
    try {
      l.StartedPort();
      WaitForWindow(port);
      // Still running after 115 s, which is past the 60 s grace period seen in WatchdogTests.
      Assert.False(p.WaitForExit(115000), "the open window keeps it running past the first check");
      CloseBrowser();
      Assert.True(p.WaitForExit(60000));
      Assert.Contains("arrêt : plus aucune fenêtre ouverte", File.ReadAllText(l.LogFile));
    } finally { CloseBrowser(); }
  }

  [Fact]
  public void TrackerLookUpsThroughABackgroundTab()
  {
    using var l = new Launcher();
    // {0} is the profile name and {1} the 1v1 rating that each lookup must return.
    string stats = "<h1>{0}</h1><p>Ranked Doubles 2v2 Champion I 1215</p><p>Ranked Duel 1v1 Diamond II {1}</p>";
    l.Write("tracker/rocket-league/profile/epic/Alpha/overview", string.Format(stats, "Alpha", 1032));
    // The accented name and emoji check that non-ASCII profile paths reach the right file.
    l.Write("tracker/rocket-league/profile/epic/Zoé Bravo 🚀/overview", string.Format(stats, "Zoé Bravo 🚀", 987));
    // Mimics a challenge page, which should give the challenge error.
    l.Write("tracker/rocket-league/profile/epic/Cloud/overview", "<title>Just a moment...</title><p>Just a moment...</p>");
    // An empty page should give the timeout error.
    l.Write("tracker/rocket-league/profile/epic/Empty/overview", "");
    l.Write("tracker/404.html", "<h1>PLAYER NOT FOUND</h1>");
    l.Serve(Path.Combine(l.Site, "tracker"), 8443, "--tls");
    int port = Launcher.FreePort();
    l.Start(port, "", Stubs);
    string api = $"http://localhost:{port}/api/tracker?url=";
    try {
      l.StartedPort();
      WaitForWindow(port);
      // Each tuple holds the name shown on the page, the name as sent (UTF-8 percent-encoded, "+"
      // for the space, e.g. "é" → %C3%A9), and the expected rating.
      foreach (var (name, q, rating) in new[] { ("Alpha", "Alpha", "1032"), ("Zoé Bravo 🚀", "Zo%C3%A9+Bravo+%F0%9F%9A%80", "987") }) {
        // Here the tracker prefix is escaped; the error calls below pass it raw, so both forms of
        // the parameter are tested.
        var r = Launcher.Get(api + Uri.EscapeDataString(Tracker + "epic/") + q + "/overview");
        Assert.Equal(200, r.Code);
        string text = JsonDocument.Parse(r.Body).RootElement.GetProperty("text").GetString();
        Assert.Contains(name, text);
        Assert.Contains("Ranked Doubles 2v2 Champion I 1215", text);
        Assert.Contains(rating, text);
      }
      // Successful lookups leave no tracker tab open in the browser.
      Assert.DoesNotContain("rocketleague", Targets());

      Assert.Equal((502, "{\"error\":\"notfound\"}"), Call(api + Tracker + "epic/Nobody/overview"));
      Assert.Equal((502, "{\"error\":\"challenge\"}"), Call(api + Tracker + "epic/Cloud/overview"));
      // After a challenge the tab is still open.
      Assert.Contains("/epic/Cloud/overview", Targets());
      Assert.Equal((502, "{\"error\":\"timeout\"}"), Call(api + Tracker + "epic/Empty/overview"));

      string bare = $"http://localhost:{port}/api/tracker";
      // Each form gives nourl: no parameter, an empty one, http instead of https, another host,
      // and a path outside /rocket-league/profile/.
      foreach (var bad in new[] { bare, bare + "?url=", api + "http://rocketleague.tracker.network/rocket-league/profile/epic/Alpha/overview",
          api + "https://tracker.example/rocket-league/profile/epic/Alpha/overview", api + "https://rocketleague.tracker.network/rocket-league/epic/Alpha" })
        Assert.Equal((400, "{\"error\":\"nourl\"}"), Call(bad));

      CloseBrowser();
      // With the browser closed, a lookup fails with nobrowser.
      Assert.Equal((502, "{\"error\":\"nobrowser\"}"), Call(api + Tracker + "epic/Alpha/overview"));
    } finally { CloseBrowser(); }
  }

  /// <summary>
  /// Keeps only the status code and body, so one tuple comparison checks both.
  /// </summary>
  static (int, string) Call(string url) { var r = Launcher.Get(url); return (r.Code, r.Body); }
}
