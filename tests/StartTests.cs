using System.Diagnostics;
using System.IO;
using Xunit;

namespace Zensaren.Desktop.Tests {
  public class StartTests {
    [Fact]
    public void ProgramFolderWithOtherLettersStopsWithCode3() {
      string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      string dir = Path.Combine(root, "Програма"), home = Path.Combine(root, "home");
      Directory.CreateDirectory(dir);
      File.Copy(typeof(Launcher).Assembly.Location, Path.Combine(dir, "Zensaren.exe"));
      var info = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Zensaren.exe") + "\" --headless") { UseShellExecute = false };
      info.EnvironmentVariables["ZENSAREN_HOME"] = home;
      using (var p = Process.Start(info)) {
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(3, p.ExitCode);
      }
      Assert.Contains("letters outside the English alphabet", File.ReadAllText(Path.Combine(home, "logs", "launcher.log")));
    }
  }
}
