/*
 * Tests downloading, checking and running an update against a local HTTPS server. UpdateServer,
 * shared by the class through IClassFixture, compiles the installer from stubs/installer and makes
 * a one-day self-signed certificate. It serves its folder with openssl s_server and points
 * ZENSAREN_UPDATE_FEED at a feed.json it writes. The tests set the feed, start Zensaren and check
 * tmp/updates, conf/update-ready.json, the menu and what the installer logged. Offer writes what
 * an earlier check leaves, so a start or an update request can be tested without downloading.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Zensaren.Desktop.Tests {
  // The update server: the installer stand-in, built from stubs/installer, served over https on 127.0.0.1 by
  // openssl with a certificate made here, which only this test process accepts.
  public sealed class UpdateServer : IDisposable {
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "zensaren-updates-" + Path.GetRandomFileName());
    /// <summary>
    /// Sum is the installer's SHA-256 as 64 lowercase hex digits, the form the feed carries.
    /// </summary>
    public readonly string Url, Sum;
    readonly Process server;

    public UpdateServer() {
      Directory.CreateDirectory(Dir);
      Run("mcs", "-out:ZensarenSetup.exe \"" + Path.Combine(Zensaren.Stubs, "installer", "ZensarenSetup.cs") + "\"");
      // -nodes leaves key.pem without a pass phrase so s_server can read it; the CN matches the
      // host in Url.
      Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=127.0.0.1");
      // Port 0 makes the system choose a free port, which the listener gives up at once for
      // openssl to bind.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      server = Process.Start(new ProcessStartInfo("openssl", "s_server -quiet -WWW -accept 127.0.0.1:" + port + " -cert cert.pem -key key.pem") {
        UseShellExecute = false, WorkingDirectory = Dir });
      Assert.True(Zensaren.Until(() => Zensaren.Listening(port.ToString())));
      string ours = new X509Certificate2(Path.Combine(Dir, "cert.pem")).GetCertHashString();
      // The callback is process-wide: only a certificate with this hash is accepted for HTTPS from
      // this process.
      ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate.GetCertHashString() == ours;
      Url = "https://127.0.0.1:" + port + "/ZensarenSetup.exe";
      // Each byte becomes two lowercase hex digits, e.g. 0x0a gives 0a, so 32 bytes give 64
      // characters.
      using (var h = SHA256.Create()) Sum = string.Concat(h.ComputeHash(File.ReadAllBytes(Path.Combine(Dir, "ZensarenSetup.exe"))).Select(b => b.ToString("x2")));
    }

    void Run(string file, string arguments) {
      using (var p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = Dir })) { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
    }

    // The feed that check-update reads, named by its setting.
    public void Feed(string version, string sum) {
      string feed = Path.Combine(Dir, "feed.json");
      File.WriteAllText(feed, "{\"version\":\"" + version + "\",\"url\":\"" + Url + "\",\"sha256\":\"" + sum + "\"}");
      // A null version removes the variable, so later starts check no feed.
      Environment.SetEnvironmentVariable("ZENSAREN_UPDATE_FEED", version == null ? null : feed);
    }

    /// <summary>
    /// Kill errors are ignored, as when s_server has already ended.
    /// </summary>
    public void Dispose() { Feed(null, null); try { server.Kill(); } catch { } }
  }

  public class UpdateTests : IClassFixture<UpdateServer> {
    /// <summary>
    /// The line the installer logs when started: its name, then the switches the launcher passed to
    /// it.
    /// </summary>
    const string Arguments = "installer /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH";
    readonly UpdateServer server;
    public UpdateTests(UpdateServer server) { this.server = server; }

    [Fact]
    public void UpdateIsDownloadedOfferedAndInstalledFromTheMenu() {
      server.Feed("2.5.0", server.Sum);
      var z = new Zensaren().Start("--minimized");
      z.Ready();
      string ready = Path.Combine(z.Home, "conf", "update-ready.json"), file = Path.Combine(z.Home, "tmp", "updates", "ZensarenSetup-2.5.0.exe");
      Assert.True(Zensaren.Until(() => File.Exists(ready)), z.Log());
      // Removed once the offer exists, so no later start in this class checks the feed.
      server.Feed(null, null);
      Assert.Equal(File.ReadAllBytes(Path.Combine(server.Dir, "ZensarenSetup.exe")), File.ReadAllBytes(file));
      string first = null;
      z.OnUi(() => first = z.Items()[0].Text);
      Assert.Equal("Restart and update to 2.5.0", first);
      Assert.Contains("Zensaren 2.5.0 is ready.", z.Log());

      z.Click("Restart and update to 2.5.0");
      Assert.Equal(Arguments, Zensaren.Opened(1));
      Assert.Equal(0, z.Exited());
      Assert.False(Zensaren.Listening(z.Setting("web_port")));
    }

    [Fact]
    public void DownloadThatDoesNotMatchItsChecksumIsNotOffered() {
      // A sum other than Sum makes the check fail, which must leave neither the download nor the
      // record.
      server.Feed("2.5.0", new string('0', 64));
      var z = new Zensaren().Start("--headless");
      z.Ready();
      Assert.True(Zensaren.Until(() => z.Log().Contains("update 2.5.0: the download did not match its checksum")), z.Log());
      server.Feed(null, null);
      Assert.Empty(Directory.GetFiles(Path.Combine(z.Home, "tmp", "updates")));
      Assert.False(File.Exists(Path.Combine(z.Home, "conf", "update-ready.json")));
      Assert.Equal(0, z.Quit());
    }

    [Fact]
    public void UpdateRequestRunsTheOfferedInstaller() {
      var z = new Zensaren();
      Offer(z, "2.5.0");
      z.Start("--headless").Ready();
      // The request file makes the running copy run the offered installer and end, removing the
      // file.
      File.WriteAllText(Path.Combine(z.Home, "conf", "update-request.json"), "{}");
      Assert.Equal(0, z.Exited());
      Assert.Equal(Arguments, Zensaren.Opened(1));
      Assert.False(File.Exists(Path.Combine(z.Home, "conf", "update-request.json")));
    }

    [Fact]
    public void StartForgetsAnInstalledOfferAndKeepsAPendingOne() {
      var z = new Zensaren();
      Offer(z, "2.5.0");
      // The window opens only once the start has dealt with the offer.
      z.Start().Ready();
      Zensaren.Opened(1);
      Assert.True(File.Exists(Path.Combine(z.Home, "conf", "update-ready.json")));
      Assert.Single(Directory.GetFiles(Path.Combine(z.Home, "tmp", "updates")));
      z.Quit();

      // An offer of 2.4.0 counts as installed here, so the next start drops both its record and
      // its installer.
      Offer(z, "2.4.0");
      z.Start().Ready();
      Zensaren.Opened(1);
      Assert.False(File.Exists(Path.Combine(z.Home, "conf", "update-ready.json")));
      Assert.Empty(Directory.GetFiles(Path.Combine(z.Home, "tmp", "updates")));
      z.Quit();
    }

    // What a check of an earlier run leaves: the verified installer and its record.
    void Offer(Zensaren z, string version) {
      string file = Path.Combine(z.Home, "tmp", "updates", "ZensarenSetup-" + version + ".exe");
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      Directory.CreateDirectory(Path.Combine(z.Home, "conf"));
      File.Copy(Path.Combine(server.Dir, "ZensarenSetup.exe"), file, true);
      File.WriteAllText(Path.Combine(z.Home, "conf", "update-ready.json"), "{\"version\":\"" + version + "\",\"file\":\"" + file + "\"}");
      // Removed so that Ready waits for the next start's own file, not one left by an earlier run.
      File.Delete(Path.Combine(z.Home, "logs", "launcher-ready.txt"));
    }
  }
}
