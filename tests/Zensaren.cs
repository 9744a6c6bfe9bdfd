using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zensaren.Desktop.Tests {
  // Runs Zensaren in this test process on the stand-ins (under Mono, named handles hold only within one
  // process), the Launcher made on the thread that then runs it, each with a data folder of its own.
  sealed class Zensaren {
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
    public static readonly string StubLog = Path.Combine(Path.GetTempPath(), "zensaren-tests-stubs.log");
    public readonly string Home = Path.Combine(Path.GetTempPath(), "zensaren-" + Path.GetRandomFileName());
    public Launcher Launcher;
    readonly ManualResetEvent ended = new ManualResetEvent(false);
    int exitCode = -1;
    // Every start runs on this one thread: under Mono, Windows Forms posts go to the thread that made the
    // first synchronization context, and a finished message loop leaves a plain context behind, which the
    // start clears.
    static readonly BlockingCollection<Action> runs = new BlockingCollection<Action>();

    static Zensaren() {
      Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
      Environment.SetEnvironmentVariable("ZENSAREN_STUB_LOG", StubLog);
      using (var k = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe"))
        k.SetValue("", Path.Combine(Stubs, "bin", "msedge.exe"));
      var ui = new Thread(() => { foreach (var run in runs.GetConsumingEnumerable()) run(); }) { IsBackground = true };
      ui.SetApartmentState(ApartmentState.STA);
      ui.Start();
    }

    public static int Main(params string[] args) {
      return (int)typeof(Launcher).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }

    // Starts as Program.Main does once the data folder is free: a Launcher made on the UI thread, then Run.
    public Zensaren Start(params string[] args) { return Begin(() => { Launcher = new Launcher(args); }, () => Launcher.Run()); }

    // Starts through Program.Main itself, which holds the single-instance mutex.
    public Zensaren StartProgram(params string[] args) { return Begin(() => { }, () => Main(args)); }

    Zensaren Begin(Action make, Func<int> run) {
      Environment.SetEnvironmentVariable("ZENSAREN_HOME", Home);
      File.Delete(StubLog);
      var made = new ManualResetEvent(false);
      ended.Reset();
      runs.Add(() => {
        SynchronizationContext.SetSynchronizationContext(null);
        try { make(); } finally { made.Set(); }
        try { exitCode = run(); } finally { Settle(); ended.Set(); }
      });
      made.WaitOne();
      return this;
    }

    // In one process under Mono, what a run leaves would reach the next one: the single-instance mutex stays
    // while its thread owns it, and a copy that did not quit by the quit event still waits on it. The mutex
    // is released, and the event set once and taken back, so that no earlier copy answers the next --quit.
    static void Settle() {
      Mutex running;
      if (Mutex.TryOpenExisting(@"Local\ZensarenDesktop", out running)) using (running) try { running.ReleaseMutex(); } catch { }
      EventWaitHandle quit;
      if (EventWaitHandle.TryOpenExisting(@"Local\ZensarenDesktopQuit", out quit)) using (quit) { quit.Set(); Thread.Sleep(200); quit.WaitOne(0); }
    }

    // Clicks the tray menu item of that text on the UI thread, as a user does.
    public void Click(string text) {
      OnUi(() => Item(text).PerformClick());
    }

    // The tray menu's items, read on the UI thread.
    public ToolStripItemCollection Items() { return ((NotifyIcon)Field("tray")).ContextMenuStrip.Items; }

    public ToolStripItem Item(string text) { return Items().Cast<ToolStripItem>().First(i => i.Text == text); }

    public void OnUi(Action action) { ((SynchronizationContext)Field("ui")).Send(delegate { action(); }, null); }

    public object Field(string name) {
      return typeof(Launcher).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Launcher);
    }

    // Line n (from 1) of what the Edge and Explorer stand-ins were asked to open, once it is there.
    public static string Opened(int n) {
      for (int i = 0; i < 100; i++) {
        string[] lines = File.Exists(StubLog) ? File.ReadAllLines(StubLog) : new string[0];
        if (lines.Length >= n) return lines[n - 1];
        Thread.Sleep(100);
      }
      return "(nothing opened)";
    }

    // The URL of launcher-ready.txt, once the start has written it.
    public string Ready() {
      string ready = Path.Combine(Home, "logs", "launcher-ready.txt");
      for (int i = 0; i < 600 && !File.Exists(ready); i++) { Assert.False(ended.WaitOne(0), "the start ended: " + Log()); Thread.Sleep(200); }
      return File.ReadAllText(ready);
    }

    // Asks the running copy to quit as `Zensaren.exe --quit` does; a start that failed ends by itself.
    public int Quit() {
      for (int i = 0; i < 60 && !ended.WaitOne(1000); i++) Main("--quit");
      Assert.True(ended.WaitOne(0));
      return exitCode;
    }

    public int Exited() { Assert.True(ended.WaitOne(120000)); return exitCode; }

    // Waits up to two minutes for the condition; answers whether it came true.
    public static bool Until(Func<bool> done) {
      for (int i = 0; i < 600; i++) { if (done()) return true; Thread.Sleep(200); }
      return false;
    }

    // Runs a command of the web app's utilities on this data folder, as the app does; answers its output.
    public string Utility(params string[] args) {
      var info = new ProcessStartInfo("php", string.Join(" ", args.Select(a => "\"" + a + "\""))) {
        UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "utilities") };
      info.EnvironmentVariables["ZENSAREN_HOME"] = Home;
      using (var p = Process.Start(info)) { string output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return output; }
    }

    public string Log() { try { return File.ReadAllText(Path.Combine(Home, "logs", "launcher.log")); } catch { return ""; } }

    public string Setting(string key) {
      return Regex.Match(File.ReadAllText(Path.Combine(Home, "conf", "desktop.json")), "\"" + key + "\":\"?(\\w+)").Groups[1].Value;
    }

    public static bool Listening(string port) {
      try { using (new TcpClient("127.0.0.1", int.Parse(port))) return true; } catch { return false; }
    }

    // Runs SQL on the app's database with Debian's client; answers its output.
    public string Sql(string sql) {
      var info = new ProcessStartInfo("mariadb", "--no-defaults -h127.0.0.1 -P" + Setting("db_port") + " -uroot -p" + Setting("db_password") +
        " -N zensaren -e \"" + sql + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
      using (var p = Process.Start(info)) { string output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); Assert.Equal(0, p.ExitCode); return output.Trim(); }
    }
  }
}
