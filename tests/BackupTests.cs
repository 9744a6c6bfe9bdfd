/*
 * Drives a headless Zensaren through files in its data folder and checks the result in
 * launcher.log, the database and the ports named in desktop.json. Restoring a real backup, then a
 * file that is not one, must leave the backed-up data in place. After the failure the services
 * must keep listening and Quit must answer 1. Killing the web process taken from the Launcher's
 * httpd field must bring up a new one.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

namespace Zensaren.Desktop.Tests {
  public class BackupTests {
    [Fact]
    public void RestoreRequestBringsBackTheBackupAndAFailedOneLeavesTheServicesRunning() {
      var z = new Zensaren().Start("--headless");
      string url = z.Ready();
      z.Sql("INSERT INTO documents (title) VALUES ('in the backup')");
      // The utility prints file=<path>, so trimming and dropping those five characters leaves the
      // path of the backup.
      string backup = z.Utility("desktop-setup.php", "backup", "--to=" + Path.Combine(z.Home, "Backups")).Trim().Substring("file=".Length);
      z.Sql("INSERT INTO documents (title) VALUES ('after the backup')");

      Request(z, backup);
      Assert.True(Zensaren.Until(() => z.Log().Contains("Your backup is back.")), z.Log());
      Assert.Equal("in the backup", z.Sql("SELECT title FROM documents"));
      Assert.Single(Directory.GetFiles(Path.Combine(z.Home, "Backups", "Before restoring"), "zensaren-backup-*.zip"));
      Assert.False(File.Exists(Path.Combine(z.Home, "conf", "restore-request.json")));
      Assert.Contains("<h1>Zensaren</h1>", new WebClient().DownloadString(url));

      string broken = Path.Combine(z.Home, "zensaren-backup-broken.zip");
      File.WriteAllText(broken, "not a backup");
      Request(z, broken);
      Assert.True(Zensaren.Until(() => z.Log().Contains("error: The backup could not be restored.")), z.Log());
      Assert.True(Zensaren.Until(() => Zensaren.Listening(z.Setting("web_port")) && Zensaren.Listening(z.Setting("ws_port"))));
      Assert.Equal("in the backup", z.Sql("SELECT title FROM documents"));
      Assert.Equal(1, z.Quit());
    }

    static void Request(Zensaren z, string file) {
      // The path goes into the JSON as it stands, so it must hold no quote or backslash.
      File.WriteAllText(Path.Combine(z.Home, "conf", "restore-request.json"), "{\"file\":\"" + file + "\"}");
    }

    [Fact]
    public void WatchStartsAStoppedServiceAgain() {
      var z = new Zensaren().Start("--headless");
      z.Ready();
      var web = (Process)z.Field("httpd");
      Process.Start("kill", web.Id.ToString()).WaitForExit();
      Assert.True(Zensaren.Until(() => z.Log().Contains("web stopped")));
      Assert.True(Zensaren.Until(() => Zensaren.Listening(z.Setting("web_port"))));
      // A different id shows that a new process was started, not that the old one is still
      // running.
      Assert.NotEqual(web.Id, ((Process)z.Field("httpd")).Id);
      Assert.Equal(0, z.Quit());
    }
  }
}
