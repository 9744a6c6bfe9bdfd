/*
 * Checks how a start ends through its exit code, launcher.log, launcher-ready.txt and which ports
 * of desktop.json still accept connections. One test runs a copy of the launcher from a folder
 * with non-Latin letters in its own mono process. The others start in this process and stop with
 * Quit, after a normal run, a database frozen with SIGSTOP, or a migration this version does not
 * know.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace Zensaren.Desktop.Tests {
  public class StartTests {
    [Fact]
    public void ProgramFolderWithOtherLettersStopsWithCode3() {
      string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      string dir = Path.Combine(root, "Програма"), home = Path.Combine(root, "home");
      Directory.CreateDirectory(dir);
      File.Copy(typeof(Launcher).Assembly.Location, Path.Combine(dir, "Zensaren.exe"));
      // A separate mono process makes the launcher check the folder it was started from; the
      // quotes keep the path one argument.
      var info = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Zensaren.exe") + "\" --headless") { UseShellExecute = false };
      info.EnvironmentVariables["ZENSAREN_HOME"] = home;
      using (var p = Process.Start(info)) {
        // Waits at most 60 s, so a start that hangs fails the test rather than blocking it.
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(3, p.ExitCode);
      }
      Assert.Contains("letters outside the English alphabet", File.ReadAllText(Path.Combine(home, "logs", "launcher.log")));
    }

    [Fact]
    public void StartsTheServicesAndQuitStopsThem() {
      var z = new Zensaren().Start("--headless");
      string url = z.Ready();
      Assert.Contains("<h1>Zensaren</h1>", new WebClient().DownloadString(url));
      Assert.True(Zensaren.Listening(z.Setting("ws_port")));
      Assert.Equal("2", z.Sql("SELECT COUNT(*) FROM migrations"));
      // Polls at most 100 times 100 ms, 10 s in all, for the cron log before reading it.
      for (int i = 0; i < 100 && !File.Exists(Path.Combine(z.Home, "logs", "cron.log")); i++) Thread.Sleep(100);
      Assert.Contains("cron ran", File.ReadAllText(Path.Combine(z.Home, "logs", "cron.log")));

      Assert.Equal(0, z.Quit());
      foreach (string port in new[] { "web_port", "ws_port", "db_port" }) Assert.False(Zensaren.Listening(z.Setting(port)), port);
      Assert.Contains("Shutdown complete", File.ReadAllText(Path.Combine(z.Home, "logs", "mariadb.err")));
      // The lock is released.
      new FileStream(Path.Combine(z.Home, "zensaren.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
    }

    [Fact]
    public void QuitEndsADatabaseThatNoLongerAnswers() {
      var z = new Zensaren().Start("--headless");
      z.Ready();
      // SIGSTOP freezes mysqld without ending it, so it keeps its port but answers nothing.
      Process.Start("kill", "-STOP " + ((Process)z.Field("mysqld")).Id).WaitForExit();
      // The shutdown tool waits on the frozen server: after its 20 s and the server's 30 s it is ended.
      Assert.Equal(0, z.Quit());
      Assert.False(Zensaren.Listening(z.Setting("db_port")));
    }

    [Fact]
    public void DataMadeByANewerVersionIsRefused() {
      var z = new Zensaren().Start("--headless");
      z.Ready();
      z.Sql("INSERT INTO migrations (name) VALUES ('2099_01_01_from_a_newer_version')");
      z.Quit();
      // Removed so that whether the next start writes it again shows how that start ended.
      File.Delete(Path.Combine(z.Home, "logs", "launcher-ready.txt"));

      z.Start("--headless");
      Assert.Equal(1, z.Exited());
      Assert.Contains("was made by a newer Zensaren", z.Log());
      Assert.False(File.Exists(Path.Combine(z.Home, "logs", "launcher-ready.txt")));
      Assert.False(Zensaren.Listening(z.Setting("db_port")));
    }
  }
}
