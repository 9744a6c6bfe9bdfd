/*
 * Checks the tray of a minimized start by clicking menu items on the UI thread, then reading what
 * the Edge and Explorer stubs logged, the HKCU Run key and the clipboard. A spreadsheet named at
 * start must be copied to tmp/imports under a 24-hex token beside a JSON record of its name, with
 * old imports removed. Started through Program.Main, a second Launcher on the same data folder is
 * refused with 2. Later Main calls hand files and --quit to the running copy.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Zensaren.Desktop.Tests {
  public class TrayTests {
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [Fact]
    public void MenuItemsDoTheirWork() {
      // Clears any value left by an earlier run so the first click turns the option on; false
      // makes a missing value no error.
      using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) k.DeleteValue("Zensaren", false);
      var z = new Zensaren().Start("--minimized");
      string url = z.Ready();
      z.Click("Open Zensaren");
      Assert.Equal("msedge --app=" + url, Zensaren.Opened(1));
      z.Click("Backups...");
      // The page goes URL-encoded into then, so /desktop/backups becomes %2Fdesktop%2Fbackups.
      Assert.Equal("msedge --app=" + url + "?then=%2Fdesktop%2Fbackups", Zensaren.Opened(2));
      z.Click("Report a problem...");
      Assert.Equal("msedge --app=" + url + "?then=%2Fdesktop%2Freport", Zensaren.Opened(3));
      z.Click("Open the data folder");
      Assert.Equal("explorer " + z.Home, Zensaren.Opened(4));

      z.Click("Start with Windows");
      using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
        Assert.Equal("\"" + Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Zensaren.exe") + "\" --minimized", k.GetValue("Zensaren"));
      Assert.True(Checked(z));
      z.Click("Start with Windows");
      using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) Assert.Null(k.GetValue("Zensaren"));
      Assert.False(Checked(z));

      z.Click("Copy diagnostics");
      string copied = null;
      // Windows Forms clipboard access needs the STA UI thread, so the read runs through OnUi.
      z.OnUi(() => copied = Clipboard.GetText());
      Assert.Contains("Data folder: " + z.Home, copied);
      Assert.Contains("web_port: " + z.Setting("web_port"), copied);
      Assert.Contains("Running: database yes, web yes, realtime yes", copied);
      Assert.Contains("install done", copied);

      z.Click("Quit Zensaren");
      Assert.Equal(0, z.Exited());
      Assert.False(Zensaren.Listening(z.Setting("web_port")));
    }

    static bool Checked(Zensaren z) {
      bool on = false;
      z.OnUi(() => on = ((ToolStripMenuItem)z.Item("Start with Windows")).Checked);
      return on;
    }

    [Fact]
    public void SpreadsheetOpensOnTheImportPage() {
      var z = new Zensaren();
      string imports = Path.Combine(z.Home, "tmp", "imports"), sheet = Path.Combine(Path.GetTempPath(), "Sales \"2026\".csv");
      Directory.CreateDirectory(imports);
      File.WriteAllText(Path.Combine(imports, "old.csv"), "");
      // Dated two days back so that the start counts it as old and removes it.
      File.SetLastWriteTime(Path.Combine(imports, "old.csv"), System.DateTime.Now.AddDays(-2));
      File.WriteAllText(sheet, "name,amount\nA,1\n");
      string url = z.Start("--minimized", sheet).Ready();

      // then holds the encoded /?import=<token>; group 1 takes the 24 hex digits, and a line that
      // does not match leaves it empty.
      var token = Regex.Match(Zensaren.Opened(1), "^msedge --app=" + Regex.Escape(url) + "\\?then=%2F%3Fimport%3D([0-9a-f]{24})$").Groups[1].Value;
      Assert.NotEqual("", token);
      Assert.Equal("name,amount\nA,1\n", File.ReadAllText(Path.Combine(imports, token + ".csv")));
      Assert.Equal("{\"name\":\"Sales \\\"2026\\\".csv\"}", File.ReadAllText(Path.Combine(imports, token + ".json")));
      Assert.False(File.Exists(Path.Combine(imports, "old.csv")));
      z.Quit();
    }

    [Fact]
    public void SecondCopyHandsOverAndQuitEndsTheFirst() {
      var z = new Zensaren().StartProgram("--headless");
      string url = z.Ready();
      string sheet = Path.Combine(z.Home, "list.xlsx"), note = Path.Combine(z.Home, "note.txt");
      File.WriteAllText(sheet, "x");
      File.WriteAllText(note, "x");

      // The data folder is held: a start on it stops with code 2.
      Assert.Equal(2, new Launcher(new[] { "--headless" }).Run());
      Assert.Contains("already running on this PC with this data folder", z.Log());

      // A file handed to the running copy makes Main answer 0; the .xlsx opens as an import, the
      // .txt only opens the app.
      Assert.Equal(0, Zensaren.Main(sheet));
      Assert.Matches("^msedge --app=" + Regex.Escape(url) + "\\?then=%2F%3Fimport%3D[0-9a-f]{24}$", Zensaren.Opened(1));
      Assert.Equal(0, Zensaren.Main(note));
      Assert.Equal("msedge --app=" + url, Zensaren.Opened(2));

      Assert.Equal(0, Zensaren.Main("--quit"));
      Assert.Equal(0, z.Exited());
      Assert.False(Zensaren.Listening(z.Setting("web_port")));
    }
  }
}
