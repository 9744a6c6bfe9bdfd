/*
 * Runs a desktop program as a tray application that starts and watches a bundled database, web
 * server and PHP websocket server, then shows the PHP site in an Edge app window. Run takes a lock
 * file in the data folder, builds the tray icon and splash, and hands Start to the thread pool.
 * Start drives desktop-setup.php steps whose "key=value" answers fill the shared setup dictionary,
 * which Quit, Watch, Restore and diagnostics read later. Pool threads reach the UI only through
 * Ui. Timers then run cron, watch services and request files, and check for updates; Quit stops
 * every child and releases the lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.Win32;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Zensaren.Desktop {

  /// <summary>
  /// An ApplicationContext, so Application.Run keeps the message loop alive with no main form until
  /// Quit calls ExitThread.
  /// </summary>
  internal sealed class Launcher : ApplicationContext {

    /// <summary>
    /// Per-user startup entries; the value written here makes Windows start the program with
    /// --minimized at sign-in.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// baseDir is the executable's folder without a trailing backslash; appDir holds the PHP
    /// sources, runtime the bundled php, mariadb and apache, and home the data folder with conf,
    /// logs, tmp and mysql.
    /// </summary>
    readonly string baseDir, appDir, runtime, home, php;
    /// <summary>
    /// packaged is true when the program runs from a WindowsApps folder; it turns off self-updates
    /// and the registry startup item.
    /// </summary>
    readonly bool headless, minimized, packaged;
    readonly string openFile;
    /// <summary>
    /// Filled by Step from the prepare and install answers. Keys such as db_password, db_port,
    /// web_port and database are read later, and reading one that prepare did not supply throws
    /// KeyNotFoundException.
    /// </summary>
    readonly Dictionary<string, string> setup = new Dictionary<string, string>();
    /// <summary>
    /// Every process StartChild launched, including those later replaced by restarts, so Quit can
    /// stop them all.
    /// </summary>
    readonly List<Process> children = new List<Process>();
    /// <summary>
    /// Captured when the constructor runs on the UI thread; Ui posts to it so pool threads never
    /// touch forms directly.
    /// </summary>
    readonly SynchronizationContext ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
    string offered = "";   // a version already announced, not announced again
    /// <summary>
    /// Set while Restore or RunUpdate works; Watch and CheckUpdate return early while it is true.
    /// volatile because pool threads and the UI thread both read and write it.
    /// </summary>
    volatile bool busy;
    /// <summary>
    /// The current service processes; Watch and Restore replace them when they start new ones.
    /// </summary>
    Process mysqld, httpd, websocket;
    NotifyIcon tray;
    Timer cronTimer, watchTimer, updateTimer;
    FileStream lockFile;
    /// <summary>
    /// Set once by Quit; it makes Quit, Cron, Watch and CheckUpdate return early and keeps
    /// ExitThreadCore from calling Quit a second time.
    /// </summary>
    volatile bool stopping;
    /// <summary>
    /// Returned by Run after the message loop ends; Fail sets it to 1.
    /// </summary>
    int exitCode;

    /// <summary>
    /// Only derives paths and flags from the arguments; nothing starts until Run.
    /// </summary>
    public Launcher(string[] args) {
      baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
      appDir = Path.Combine(baseDir, "app");
      runtime = Path.Combine(baseDir, "runtime");
      php = Path.Combine(runtime, "php", "php.exe");
      home = HomeFolder();
      // Exact matches only: "--headless" must be a whole argument.
      headless = args.Contains("--headless");
      minimized = args.Contains("--minimized");
      // The first argument that is a file is a spreadsheet somebody opened
      // with "Open with" on Windows; it opens the Import page below.
      openFile = args.FirstOrDefault(a => !a.StartsWith("--") && File.Exists(a));
      // Case-insensitive substring test on the program folder path.
      packaged = baseDir.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Read once when the type loads, so a change of display language takes effect at the next
    /// start.
    /// </summary>
    static readonly bool Bulgarian = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "bg";
    /// <summary>
    /// Every visible string passes through T with its English and Bulgarian form side by side.
    /// </summary>
    static string T(string en, string bg) { return Bulgarian ? bg : en; }

    // Strings shown here are picked from the Windows display language.

    Form splash;
    Label splashText;

    /// <summary>
    /// Callable from Start on a pool thread: the text change is posted to the UI thread, and
    /// nothing happens if the label was never created.
    /// </summary>
    void SetSplash(string text) {
      Ui(() => { if (splashText != null) splashText.Text = text; });
    }

    /// <summary>
    /// A borderless 380×140 window with icon, title, status label and marquee bar, called on the UI
    /// thread from Run before the message loop starts.
    /// </summary>
    void ShowSplash() {
      Color muted = Color.FromArgb(93, 104, 120);
      splash = new Form {
        FormBorderStyle = FormBorderStyle.None,
        StartPosition = FormStartPosition.CenterScreen,
        ClientSize = new Size(380, 140),
        BackColor = Color.White,
        ShowInTaskbar = true,
        Text = "Zensaren",
        Icon = LoadIcon()
      };
      // With no border the form draws its own one-pixel grey frame; width and height minus one
      // keep the right and bottom edges inside the client area.
      splash.Paint += (s, e) =>
        e.Graphics.DrawRectangle(new Pen(Color.FromArgb(226, 230, 236)), 0, 0,
          splash.ClientSize.Width - 1, splash.ClientSize.Height - 1);
      // Image fallback order: the PNG, then the 48-pixel size of the ICO, then the stock
      // application icon, so a missing or damaged file does not stop the splash.
      Bitmap picImage;
      try { picImage = new Bitmap(Path.Combine(baseDir, "zensaren.png")); }
      catch {
        try { picImage = new Icon(Path.Combine(baseDir, "zensaren.ico"), 48, 48).ToBitmap(); }
        catch { picImage = SystemIcons.Application.ToBitmap(); }
      }
      splash.Controls.Add(new PictureBox {
        Image = picImage,
        SizeMode = PictureBoxSizeMode.Zoom,
        Bounds = new Rectangle(26, 28, 44, 44)
      });
      splash.Controls.Add(new Label {
        Text = "Zensaren",
        Font = new Font("Segoe UI Semibold", 16F),
        ForeColor = Color.FromArgb(18, 24, 32),
        AutoSize = true,
        Location = new Point(84, 24)
      });
      // Fixed bounds with AutoSize off, so longer status texts wrap onto two lines instead of
      // widening the form.
      splashText = new Label {
        Text = T("Starting... The first time takes a little longer.", "Стартира... Първия път отнема малко повече време."),
        Font = new Font("Segoe UI", 9.5F),
        ForeColor = muted,
        AutoSize = false,
        Bounds = new Rectangle(86, 58, 280, 40)
      };
      splash.Controls.Add(splashText);
      splash.Controls.Add(new ProgressBar {
        Style = ProgressBarStyle.Marquee,
        MarqueeAnimationSpeed = 30,
        Bounds = new Rectangle(26, 108, 328, 6)
      });
      // Show, not ShowDialog: Run goes on to Application.Run with the splash still open.
      splash.Show();
    }

    /// <summary>
    /// Waits on a pool thread so the UI thread keeps pumping, then closes and disposes the form on
    /// the UI thread. Start passes 2500 after asking for the window, keeping the splash up 2.5
    /// seconds longer, and 0 on failure.
    /// </summary>
    void CloseSplash(int afterMs) {
      ThreadPool.QueueUserWorkItem(delegate {
        if (afterMs > 0) Thread.Sleep(afterMs);
        Ui(() => { if (splash != null) { splash.Close(); splash.Dispose(); splash = null; } });
      });
    }

    /// <summary>
    /// ZENSAREN_HOME wins when set and not empty, with a trailing backslash removed; otherwise a
    /// folder in Documents is used.
    /// </summary>
    static string HomeFolder() {
      string env = Environment.GetEnvironmentVariable("ZENSAREN_HOME");
      if (!string.IsNullOrEmpty(env)) return env.TrimEnd('\\');
      string def = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Zensaren");
      // Falls back to C:\Zensaren when Documents has non-ASCII characters, the same rule Run
      // applies to the program folder.
      return def.All(c => c < 128) ? def : @"C:\Zensaren";
    }

    // ---- Life cycle ---------------------------------------------------------

    public int Run() {
      // The program folder may not contain letters other than English ones.
      if (!baseDir.All(c => c < 128)) {
        // Any character of code 128 or more in baseDir ends the run with exit code 3 before the
        // lock or tray exist.
        Fail(T(
          "Zensaren cannot run from " + baseDir + " because its name has letters outside the " +
          "English alphabet. Install it again from downloads.example/downloads; it then goes to " +
          @"C:\Zensaren\Program.",
          "Zensaren не може да работи от " + baseDir + ", защото в името има букви извън " +
          @"английската азбука. Инсталирайте го отново от downloads.example/downloads; тогава отива в " +
          @"C:\Zensaren\Program."));
        return 3;
      }
      // Only one Zensaren may run a data folder at a time. The lock lives in
      // the data folder, so a second copy says so and stops.
      try {
        // The data folder is created first so the lock file has somewhere to live.
        Directory.CreateDirectory(home);
        // FileShare.None: a second process opening the same file gets an IOException, which the
        // next catch turns into exit code 2. The handle stays open until Quit disposes it.
        lockFile = new FileStream(Path.Combine(home, "zensaren.lock"),
          FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
      } catch (IOException) {
        Fail(T("Zensaren is already running on this PC with this data folder (" + home + ").",
               "Zensaren вече работи на този компютър с тази папка с данни (" + home + ")."));
        return 2;
      } catch (Exception e) {
        // Any other failure, such as no right to create the folder, also ends with code 2.
        Fail(T("Zensaren cannot use its data folder ", "Zensaren не може да използва папката си с данни ") + home + ": " + e.Message);
        return 2;
      }
      // Created even in headless mode, only hidden, so the menu and the rest of the code always
      // have an icon object.
      tray = new NotifyIcon {
        Icon = LoadIcon(),
        Text = T("Zensaren: starting", "Zensaren: стартира"),
        Visible = !headless
      };
      // The splash appears only for a normal interactive start; --minimized, which the startup
      // entry passes, skips it.
      if (!headless && !minimized) ShowSplash();
      tray.ContextMenuStrip = Menu();
      tray.DoubleClick += delegate { OpenApp(); };
      // Another process can ask this one to quit by signalling this event.
      var quit = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ZensarenDesktopQuit");
      // The callback runs on a pool thread, so Quit is posted to the UI thread; executeOnlyOnce
      // true means one signal ends the wait.
      ThreadPool.RegisterWaitForSingleObject(quit, delegate { Ui(Quit); }, null, -1, true);

      // Start runs off the UI thread because it blocks on child processes and port waits;
      // Application.Run must be pumping for the splash and for Ui posts.
      ThreadPool.QueueUserWorkItem(delegate { Start(); });
      // Returns after ExitThread; exitCode is 0 unless Fail ran.
      Application.Run(this);
      return exitCode;
    }

    /// <summary>
    /// The start sequence, strictly in order: clear leftover services, prepare (which fills setup),
    /// create the database on first use, start it, install and migrate tables, start web and
    /// websocket, wait for the web port, then set up timers and open the window. Any exception ends
    /// the start with a message and Quit.
    /// </summary>
    void Start() {
      try {
        KillLeftovers();

        // prepare gets the runtime folder and the Windows time zone id; its answer seeds setup,
        // and a key missing from it throws below and lands in the catch.
        Step("prepare", Php(Path.Combine(appDir, "utilities", "desktop-setup.php"), "prepare",
          "--runtime=" + runtime, "--zone=" + TimeZoneInfo.Local.Id));
        string binDir = Path.Combine(runtime, "mariadb", "bin");
        // Only the exact value "1" triggers the one-time database creation.
        if (setup["mysql_init_needed"] == "1") {
          SetSplash(T("Making your database. Only the first time, about half a minute.",
                      "Създава базата ви данни. Само първия път, около половин минута."));
          // Newer MariaDB names the tool mariadb-install-db, older ones mysql_install_db;
          // FirstExisting throws if neither exists.
          string install = FirstExisting(
            Path.Combine(binDir, "mariadb-install-db.exe"),
            Path.Combine(binDir, "mysql_install_db.exe"));
          // Waits up to 180000 ms, three minutes; RunAndWait gives -1 on timeout, which fails like
          // any other non-zero code.
          int rc = RunAndWait(install, "--datadir=\"" + Path.Combine(home, "mysql") +
            "\" --password=" + setup["db_password"] + " --port=" + setup["db_port"], binDir, 180000);
          if (rc != 0) throw new Exception(T("The database could not be made (code " + rc + "). See ",
            "Базата данни не можа да бъде създадена (код " + rc + "). Вижте ") +
            Path.Combine(home, "logs"));
        }

        SetSplash(T("Starting the database...", "Стартира базата данни..."));
        // The database is not waited for here; the PHP install step runs right after it starts.
        mysqld = StartChild(FirstExisting(
          Path.Combine(binDir, "mariadbd.exe"), Path.Combine(binDir, "mysqld.exe")),
          "--defaults-file=\"" + Path.Combine(home, "conf", "my.ini") + "\"", binDir);

        SetSplash(T("Getting your tables ready...", "Подготвя таблиците ви..."));
        Step("install", Php(Path.Combine(appDir, "utilities", "desktop-setup.php"), "install"));
        // --fresh is passed only when setup says database=created, and PhpRun drops the empty
        // argument otherwise. PhpRun does not throw, so the exit codes are checked here.
        var migrate = PhpRun(Path.Combine(appDir, "utilities"),
          Path.Combine(appDir, "utilities", "desktop-setup.php"), "migrate",
          setup["database"] == "created" ? "--fresh" : "");
        // Code 3 means a later Zensaren made this data folder and put down more
        // tables than this one knows.
        if (migrate.Item1 == 3) throw new Exception(T(
          "The data in " + home + " was made by a newer Zensaren. Update the app, then start it again.",
          "Данните в " + home + " са създадени от по-нова версия на Zensaren. Обновете приложението и го стартирайте отново."));
        // Any other non-zero code throws with the error= line of PHP's output, which may be empty.
        if (migrate.Item1 != 0) throw new Exception(T("The database could not be updated: ",
          "Базата данни не можа да бъде обновена: ") + Value(migrate.Item2, "error"));

        SetSplash(T("Opening Zensaren...", "Отваря Zensaren..."));
        // Web and websocket servers use the config in home\conf and their own folders as working
        // directories.
        httpd = StartChild(Path.Combine(runtime, "apache", "bin", "httpd.exe"),
          "-f \"" + Path.Combine(home, "conf", "httpd.conf") + "\"",
          Path.Combine(runtime, "apache", "bin"));
        websocket = StartChild(php, "\"" + Path.Combine(appDir, "websocket", "websocket.php") + "\" start",
          Path.Combine(appDir, "websocket"));
        // Blocks up to 30 seconds until something accepts on web_port; a timeout throws and fails
        // the whole start.
        WaitForPort(int.Parse(setup["web_port"]), 30000);

        // WinForms timers must be created on the UI thread to tick. Cron and CheckUpdate are
        // pushed from the tick to the pool because they run PHP and can take long; Watch runs on
        // the UI thread.
        Ui(() => {
          tray.Text = "Zensaren";
          // 300000 ms is five minutes.
          cronTimer = new Timer { Interval = 300000 };
          cronTimer.Tick += delegate { ThreadPool.QueueUserWorkItem(delegate { Cron(); }); };
          cronTimer.Start();
          // 15000 ms: every 15 seconds.
          watchTimer = new Timer { Interval = 15000 };
          watchTimer.Tick += delegate { Watch(); };
          watchTimer.Start();
          // A Store package updates itself; upgrading there too would race it.
          if (!packaged) {
            // 86400000 ms is 24 hours.
            updateTimer = new Timer { Interval = 86400000 };
            updateTimer.Tick += delegate { ThreadPool.QueueUserWorkItem(delegate { CheckUpdate(); }); };
            updateTimer.Start();
          }
        });

        // The first update check waits a minute after start.
        if (!packaged)
          ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(60000); CheckUpdate(); });
        // Cron runs once now, besides the five-minute timer.
        ThreadPool.QueueUserWorkItem(delegate { Cron(); });
        File.WriteAllText(Path.Combine(home, "logs", "launcher-ready.txt"), "http://127.0.0.1:" + setup["web_port"] + "/");
        ForgetInstalledUpdate();
        // A minimized start still opens the window when a file was passed, so the import page
        // appears.
        if (!headless && (!minimized || openFile != null)) {
          OpenApp(ImportPage(openFile));
          CloseSplash(2500);
        }
      } catch (Exception e) {
        Log("start failed: " + e);
        // The splash closes, then Fail's message box blocks this pool thread; Quit is posted only
        // after the box returns.
        CloseSplash(0);
        Fail(e.Message);
        Ui(Quit);
      }
    }

    // Opened while already running: the window is shown again, with the
    // Import page for a file given on the command line.
    public void OpenRunning() {
      // Asks desktop-setup.php open for the window address; unlike OpenApp, an empty url is
      // ignored without a message.
      var r = PhpRun(Path.Combine(appDir, "utilities"),
        Path.Combine(appDir, "utilities", "desktop-setup.php"), "open");
      string url = Value(r.Item2, "url");
      if (url != "") ShowWindow(WithPage(url, ImportPage(openFile)));
    }

    /// <summary>
    /// then is a path inside the site such as /desktop/backups; WithPage adds it as a then=
    /// parameter. A failure shows a message box on the calling thread.
    /// </summary>
    void OpenApp(string then = "") {
      var r = PhpRun(Path.Combine(appDir, "utilities"),
        Path.Combine(appDir, "utilities", "desktop-setup.php"), "open");
      string url = Value(r.Item2, "url");
      if (url == "") { Fail(T("Zensaren could not open its window: ", "Zensaren не можа да отвори прозореца си: ") + Value(r.Item2, "error")); return; }
      ShowWindow(WithPage(url, then));
    }

    static string WithPage(string url, string then) {
      return then == "" ? url : url + (url.Contains("?") ? "&" : "?") + "then=" + Uri.EscapeDataString(then);
    }

    // The import page takes one file at a time: it is copied into the data
    // folder where Zensaren's Import screen already knows how to read it.
    string ImportPage(string file) {
      // No file gives an empty then, so the plain window opens.
      if (file == null) return "";
      try {
        string ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
        // Other extensions are ignored and the window opens without the import page.
        if (!new [] { "xlsx", "xls", "xlsm", "csv", "tsv", "ods", "json", "mdb", "accdb" }.Contains(ext)) return "";
        string imports = Path.Combine(home, "tmp", "imports");
        Directory.CreateDirectory(imports);
        // Copies whose last write is more than one day old are removed at each import.
        foreach (string f in Directory.GetFiles(imports))
          if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-1)) File.Delete(f);

        // 12 random bytes become a 24-character hex token, so the copy's name is random and
        // unrelated to the source name.
        var rnd = new byte[12];
        using (var g = RandomNumberGenerator.Create()) g.GetBytes(rnd);
        string token = string.Concat(rnd.Select(b => b.ToString("x2")));
        // File.Copy does not overwrite; a name clash would throw into the catch.
        File.Copy(file, Path.Combine(imports, token + "." + ext));
        // The original file name is stored beside the copy as JSON, with backslashes and quotes
        // escaped, in UTF-8 without a byte order mark.
        File.WriteAllText(Path.Combine(imports, token + ".json"),
          "{\"name\":\"" + Path.GetFileName(file).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}",
          new UTF8Encoding(false));
        // Returned as the then target; any error is logged and gives an empty string, so the
        // window still opens.
        return "/?import=" + token;
      } catch (Exception e) { Log("import copy: " + e.Message); return ""; }
    }

    /// <summary>
    /// Quotes around the url keep ? and &amp; inside one --app argument.
    /// </summary>
    static void ShowWindow(string url) {
      // Edge --app is a window without tabs or an address bar; should Edge be
      // somehow absent, the browser opens the same page instead.
      string edge = EdgePath();
      try {
        // If Edge fails to start, Process.Start(url) hands the address to the shell's default
        // handler.
        if (edge != null) Process.Start(new ProcessStartInfo(edge, "--app=\"" + url + "\"") { UseShellExecute = false });
        else Process.Start(url);
      } catch { Process.Start(url); }
    }

    /// <summary>
    /// Checks the App Paths registry entry per user before per machine, then the two standard
    /// install folders; a path counts only if the file exists, and null means none was found.
    /// </summary>
    static string EdgePath() {
      foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        using (RegistryKey k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe")) {
          var v = k == null ? null : k.GetValue("") as string;
          if (!string.IsNullOrEmpty(v) && File.Exists(v)) return v;
        }
      foreach (string p in new[] {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe") })
        if (File.Exists(p)) return p;
      return null;
    }

    // ---- The tray menu --------------------------------------------------

    ContextMenuStrip Menu() {
      // Built once on the UI thread; CheckUpdate later inserts its update item at the top of this
      // same strip.
      var m = new ContextMenuStrip();
      var open = new ToolStripMenuItem(T("Open Zensaren", "Отвори Zensaren"), null, delegate { OpenApp(); });
      // Bold marks the default action, the one a double-click on the tray icon also runs.
      open.Font = new Font(m.Font, FontStyle.Bold);
      m.Items.Add(open);
      // Backups and Report open site pages through OpenApp's then parameter.
      m.Items.Add(T("Backups...", "Резервни копия..."), null, delegate { OpenApp("/desktop/backups"); });
      m.Items.Add(T("Restore a backup...", "Възстанови резервно копие..."), null, delegate { ChooseRestore(); });
      // Quoted so a data folder with spaces opens as one path.
      m.Items.Add(T("Open the data folder", "Отвори папката с данни"), null, delegate { Process.Start("explorer.exe", "\"" + home + "\""); });
      m.Items.Add(new ToolStripSeparator());
      m.Items.Add(T("Report a problem...", "Съобщи за проблем..."), null, delegate { OpenApp("/desktop/report"); });
      m.Items.Add(T("Copy diagnostics", "Копирай диагностика"), null, delegate { CopyDiagnostics(); });
      // A packaged install sends the user to the Windows startup apps settings; otherwise a
      // checkable item writes the Run key.
      if (packaged) {
        m.Items.Add(T("Start with Windows...", "Стартиране с Windows..."), null,
          delegate { Process.Start("ms-settings:startupapps"); });
      } else {
        var startup = new ToolStripMenuItem(T("Start with Windows", "Стартиране с Windows"));
        startup.Checked = StartsWithWindows();
        // Checked is read back from the registry after the write, so it shows the real state.
        startup.Click += delegate { SetStartsWithWindows(!startup.Checked); startup.Checked = StartsWithWindows(); };
        m.Items.Add(startup);
      }
      m.Items.Add(new ToolStripSeparator());
      m.Items.Add(T("Quit Zensaren", "Изход от Zensaren"), null, delegate { Quit(); });
      return m;
    }

    // Installed setups only: a Store package owns its own startup entry.
    bool StartsWithWindows() {
      // On when a value with this name exists in the Run key, whatever it contains.
      using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
        return k != null && k.GetValue("Zensaren") != null;
    }
    void SetStartsWithWindows(bool on) {
      // CreateSubKey opens the key or creates it; DeleteValue with false does not throw when the
      // value is absent.
      using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) {
        // The command quotes the exe path and adds --minimized, so sign-in starts only the tray.
        if (on) k.SetValue("Zensaren", "\"" + Path.Combine(baseDir, "Zensaren.exe") + "\" --minimized");
        else k.DeleteValue("Zensaren", false);
      }
    }

    // Everything support needs to see what went wrong, in one paste.
    void CopyDiagnostics() {
      // Runs from the menu click on the UI thread and puts one text block on the clipboard.
      var sb = new StringBuilder();
      sb.AppendLine("Zensaren for Windows");
      sb.AppendLine("App version: " + ReadOr(Path.Combine(appDir, "version.log"), "?").Trim());
      sb.AppendLine("Windows: " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " 64-bit" : ""));
      sb.AppendLine("Data folder: " + home);
      sb.AppendLine("Program folder: " + baseDir);
      // Only these setup keys are copied; db_password is not among them.
      foreach (string k in new[] { "web_port", "db_port", "ws_port", "timezone", "database" })
        if (setup.ContainsKey(k)) sb.AppendLine(k + ": " + setup[k]);
      sb.AppendLine("Running: database " + Alive(mysqld) + ", web " + Alive(httpd) + ", realtime " + Alive(websocket));
      // The last 50 lines of each log in home\logs; a missing or unreadable log shows (none).
      foreach (string log in new[] { "launcher.log", "apache-error.log", "php-errors.log", "mariadb.err" }) {
        sb.AppendLine();
        sb.AppendLine("--- " + log + " (last 50 lines)");
        foreach (string l in Tail(Path.Combine(home, "logs", log), 50)) sb.AppendLine(l);
      }
      Clipboard.SetText(sb.ToString());
      Balloon(T("Diagnostics copied. Paste them into your e-mail to support.",
                "Диагностиката е копирана. Поставете я в имейла си до поддръжката."));
    }

    // ---- The server's housekeeping ------------------------------------------

    // The site's cron.php runs once the server is up and again every five
    // minutes.
    void Cron() {
      if (stopping) return;
      try {
        // Runs in the site folder; the result is ignored here because PhpRun logs a non-zero code
        // itself.
        PhpRun(Path.Combine(appDir, "site"), Path.Combine(appDir, "site", "cron.php"));
      } catch (Exception e) { Log("cron: " + e.Message); }
    }

    // ---- Updates -------------------------------------------------------------

    // PHP says whether an update exists; the installer is downloaded and
    // checked here and then only offered in the tray menu, because closing
    // Zensaren while somebody is mid-way through a job would be a poor way
    // to live.
    void CheckUpdate() {
      // Runs on pool threads, once after the first-minute delay and then from the daily timer.
      if (stopping || busy) return;
      var r = PhpRun(Path.Combine(appDir, "utilities"),
        Path.Combine(appDir, "utilities", "desktop-setup.php"), "check-update");
      // Only update=1 in PHP's key=value answer goes on.
      if (Value(r.Item2, "update") != "1") return;
      string version = Value(r.Item2, "version");
      string url = Value(r.Item2, "url"), sum = Value(r.Item2, "sha256").ToLowerInvariant();
      // Skipped when this version was already offered in this run, the url is not https, or the
      // checksum is not 64 characters, the length of a hex SHA-256.
      if (version == offered || !url.StartsWith("https://") || sum.Length != 64) return;
      // Only digits and dots of the version go into the file name: "2.4.1-beta" gives
      // "ZensarenSetup-2.4.1.exe".
      string file = Path.Combine(home, "tmp", "updates", "ZensarenSetup-" +
        new string(version.Where(c => char.IsDigit(c) || c == '.').ToArray()) + ".exe");
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // An earlier download with the right hash is reused. Otherwise the file goes to a .part
        // name and is renamed only after its hash matches, so the final name always holds a
        // complete, checked installer.
        if (!File.Exists(file) || Sha256(file) != sum) {
          string fresh = file + ".part";
          // Adds TLS 1.2 to the allowed protocols for the whole process without removing others.
          ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
          using (var w = new WebClient()) w.DownloadFile(url, fresh);
          if (Sha256(fresh) != sum) { File.Delete(fresh);
            Log("update " + version + ": the download did not match its checksum"); return; }
          if (File.Exists(file)) File.Delete(file);
          File.Move(fresh, file);
        }
      } catch (Exception e) { Log("update " + version + ": " + e.Message); return; }
      File.WriteAllText(Path.Combine(home, "conf", "update-ready.json"),
        "{\"version\":\"" + version.Replace("\"", "") + "\",\"file\":\"" +
        file.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}", new UTF8Encoding(false));
      // Kept in memory only, so later daily checks for the same version stop here, while the next
      // start offers it again.
      offered = version;
      Ui(delegate {
        // The update item goes in at index 0 and a separator at 1, above Open.
        tray.ContextMenuStrip.Items.Insert(0, new ToolStripMenuItem(
          T("Restart and update to ", "Рестартирай и обнови до ") + version, null, delegate { RunUpdate(); }) {
          Font = new Font(tray.ContextMenuStrip.Font, FontStyle.Bold) });
        tray.ContextMenuStrip.Items.Insert(1, new ToolStripSeparator());
      });
      Balloon(T("Zensaren " + version + " is ready. Choose Restart and update in Zensaren; your data stays as it is.",
                "Zensaren " + version + " е готово. Изберете „Рестартирай и обнови“ в Zensaren; данните ви остават както са."));
    }

    /// <summary>
    /// Lowercase hex, matching the lowercased sum from PHP.
    /// </summary>
    static string Sha256(string file) {
      using (var h = SHA256.Create()) using (var s = File.OpenRead(file))
        return string.Concat(h.ComputeHash(s).Select(b => b.ToString("x2")));
    }

    // The installer must run while every service has stopped (an open file
    // would be replaced as it is read); /RELAUNCH starts this installed copy
    // once it is done, and Zensaren itself opens the window again.
    void RunUpdate() {
      // Reads the path back with a pattern that allows escaped characters, then turns doubled
      // backslashes back into single ones.
      string doc = ReadOr(Path.Combine(home, "conf", "update-ready.json"), "");
      var m = Regex.Match(doc, "\"file\":\"((?:[^\"\\\\]|\\\\.)*)\"");
      string file = m.Success ? m.Groups[1].Value.Replace("\\\\", "\\") : "";
      if (file == "" || !File.Exists(file)) { Log("update: no downloaded installer"); return; }
      // busy keeps Watch and CheckUpdate from starting work while the installer launches and Quit
      // runs.
      busy = true;
      Log("updating with " + file);
      // Shell execute lets the installer request elevation; only its start is awaited, not its
      // end.
      try { Process.Start(new ProcessStartInfo(file, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH") { UseShellExecute = true }); }
      catch (Exception e) { busy = false;
        Fail(T("The update could not start: ", "Обновяването не можа да започне: ") + e.Message); return; }
      // Quitting right after the installer starts releases the services and the lock file.
      Quit();
    }

    // Once an installer has done its work, the recorded offer is stale and
    // the files downloaded for it are not needed any more.
    void ForgetInstalledUpdate() {
      string doc = Path.Combine(home, "conf", "update-ready.json");
      string text = ReadOr(doc, "");
      var m = Regex.Match(text, "\"version\":\"([0-9.]+)\"");
      if (!m.Success) return;
      Version offered, current;
      // Compared as Version values, so 2.10 counts as newer than 2.9; an unparsable version on
      // either side leaves everything in place.
      if (!Version.TryParse(m.Groups[1].Value, out offered) ||
          !Version.TryParse(ReadOr(Path.Combine(appDir, "version.log"), "0.0.0").Trim(), out current)) return;
      if (offered > current) return;
      // Delete failures, such as a missing updates folder, are ignored.
      try {
        File.Delete(doc);
        foreach (string f in Directory.GetFiles(Path.Combine(home, "tmp", "updates"))) File.Delete(f);
      } catch { }
    }

    // Restoring a backup needs a file dialog; everything else opens the page.
    void ChooseRestore() {
      // Runs on the UI thread; the dialog lists zip and abk files named zensaren-backup-* and
      // starts in home\Backups when that folder exists.
      using (var dlg = new OpenFileDialog {
        Title = T("Choose an Zensaren backup", "Изберете резервно копие на Zensaren"),
        Filter = T("Zensaren backups", "Резервни копия на Zensaren") + " (zensaren-backup-*)|zensaren-backup-*.zip;zensaren-backup-*.abk",
        InitialDirectory = Directory.Exists(Path.Combine(home, "Backups")) ? Path.Combine(home, "Backups") : home
      }) {
        if (dlg.ShowDialog() != DialogResult.OK) return;
        var answer = MessageBox.Show(T(
            "Bring back this backup?\n\n" + Path.GetFileName(dlg.FileName) +
            "\n\nWhat is in Zensaren now is kept aside first, in Backups\\Before restoring.",
            "Да се възстанови ли това копие?\n\n" + Path.GetFileName(dlg.FileName) +
            "\n\nТова, което е в Zensaren сега, първо се запазва в Backups\\Before restoring."),
          "Zensaren", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer != DialogResult.Yes) return;
        // Copied into a local before queuing because the dialog is disposed when the using block
        // ends; Restore then runs on a pool thread.
        string chosen = dlg.FileName;
        ThreadPool.QueueUserWorkItem(delegate { Restore(chosen); });
      }
    }

    // The services stop and the data folder is replaced; meanwhile there is
    // no web server, so nothing else may run. A copy of what was there
    // before is taken first.
    void Restore(string file) {
      // Returns at once while another restore or update is running.
      if (busy) return;
      busy = true;
      Balloon(T("Restoring your backup. Zensaren opens again by itself in a minute or two.",
                "Възстановяване на копието. Zensaren ще се отвори отново само след минута-две."));
      string utilities = Path.Combine(appDir, "utilities");
      bool ok = false;
      try {
        // Only web and websocket stop; the database stays up.
        StopChild(httpd); StopChild(websocket);
        // A safety backup into Backups\Before restoring comes first, and its failure aborts before
        // restore.php runs.
        var safe = PhpRun(utilities, Path.Combine(utilities, "desktop-setup.php"),
          "backup", "--to=" + Path.Combine(home, "Backups", "Before restoring"));
        if (safe.Item1 != 0) throw new Exception(T("Nothing was restored: a copy of what is there now could not be made first. ",
          "Нищо не е възстановено: първо не можа да се направи копие на сегашното състояние. ") + Value(safe.Item2, "error"));
        var r = PhpRun(utilities, Path.Combine(utilities, "restore.php"), file, "--yes");
        if (r.Item1 != 0) throw new Exception(T("The backup could not be restored. Your data from before is in Backups\\Before restoring.",
          "Копието не можа да бъде възстановено. Данните ви отпреди са в Backups\\Before restoring."));
        // Migrate runs on the restored data, and its exit code is not checked.
        PhpRun(utilities, Path.Combine(utilities, "desktop-setup.php"), "migrate");
        ok = true;
      } catch (Exception e) { Log("restore failed: " + e); Fail(e.Message); }
      finally {
        // finally restarts web and websocket whether the restore worked or not, so the site comes
        // back either way; a slow port is only logged.
        httpd = StartChild(Path.Combine(runtime, "apache", "bin", "httpd.exe"),
          "-f \"" + Path.Combine(home, "conf", "httpd.conf") + "\"", Path.Combine(runtime, "apache", "bin"));
        websocket = StartChild(php, "\"" + Path.Combine(appDir, "websocket", "websocket.php") + "\" start",
          Path.Combine(appDir, "websocket"));
        try { WaitForPort(int.Parse(setup["web_port"]), 30000); }
        catch (Exception e) { Log("after restore: " + e.Message); }
        // busy clears only after the port wait, so Watch resumes with the servers back.
        busy = false;
      }
      // The window reopens only on success and when not headless.
      if (ok) { Balloon(T("Your backup is back.", "Копието е възстановено.")); if (!headless) OpenApp(); }
    }

    // ---- Detecting and repairing failures ------------------------------------

    int restarts;

    // PHP asks for maintenance by writing a file (update, restore) because it
    // cannot stop the services itself. A service that stopped is started
    // again, three times at most.
    void Watch() {
      // Runs on the UI thread every 15 seconds.
      if (stopping || busy) return;
      if (File.Exists(Path.Combine(home, "conf", "restore-request.json"))) {
        // take-restore names the file to restore; Restore then blocks this pool thread, not the UI
        // thread.
        ThreadPool.QueueUserWorkItem(delegate {
          var r = PhpRun(Path.Combine(appDir, "utilities"),
            Path.Combine(appDir, "utilities", "desktop-setup.php"), "take-restore");
          string file = Value(r.Item2, "file");
          if (file != "") Restore(file);
        });
        return;
      }
      string request = Path.Combine(home, "conf", "update-request.json");
      // The request file is deleted before RunUpdate so the next tick does not start it again; a
      // delete error is ignored.
      if (File.Exists(request)) { try { File.Delete(request); } catch { } RunUpdate(); return; }
      foreach (string name in new[] { "database", "web", "realtime" }) {
        // Maps each label to its current process field.
        var p = name == "database" ? mysqld : name == "web" ? httpd : websocket;
        if (p == null || !p.HasExited) continue;
        Log(name + " stopped (code " + p.ExitCode + ")");
        // restarts counts exits of all services together over the whole run: three restarts
        // happen, and the fourth exit shows a balloon and stops the watch timer.
        if (restarts++ >= 3) { Balloon(T("A part of Zensaren (" + name + ") stopped. Quit and start Zensaren again. Copy diagnostics if it happens again.",
          "Част от Zensaren (" + name + ") спря. Излезте и стартирайте Zensaren отново. Ако се случи пак, копирайте диагностиката.")); watchTimer.Stop(); return; }
        // Restarted with the file, arguments and working folder StartChild gave the old process.
        var again = StartChild(p.StartInfo.FileName, p.StartInfo.Arguments, p.StartInfo.WorkingDirectory);
        if (name == "database") mysqld = again; else if (name == "web") httpd = again; else websocket = again;
      }
    }

    /// <summary>
    /// Runs on the UI thread, from the menu, the quit event, a failed start, RunUpdate or
    /// ExitThreadCore.
    /// </summary>
    void Quit() {
      if (stopping) return;   // the tray item may be clicked twice
      stopping = true;
      if (cronTimer != null) cronTimer.Stop();
      if (watchTimer != null) watchTimer.Stop();
      // Web and websocket stop first, leaving the database for last.
      StopChild(httpd);
      StopChild(websocket);
      // A clean shutdown through the admin tool needs db_password from setup; if the start failed
      // before prepare, the key is missing and this is skipped.
      if (mysqld != null && !mysqld.HasExited && setup.ContainsKey("db_password")) {
        // Newer MariaDB ships mariadb-admin, older ones mysqladmin.
        string admin = FirstExisting(Path.Combine(runtime, "mariadb", "bin", "mariadb-admin.exe"),
                                     Path.Combine(runtime, "mariadb", "bin", "mysqladmin.exe"));
        try { RunAndWait(admin, "--host=127.0.0.1 --port=" + setup["db_port"] +
          " --user=root --password=" + setup["db_password"] + " shutdown", Path.GetDirectoryName(admin), 20000); } catch { }
        // If the database has not exited within 30 seconds, taskkill ends it.
        if (!mysqld.WaitForExit(30000)) StopChild(mysqld);
      }
      // Sweeps every process ever started, replaced ones included; StopChild skips those already
      // gone.
      foreach (var p in children) StopChild(p);
      if (tray != null) tray.Visible = false;
      // Closing the lock lets the next copy start on this data folder.
      if (lockFile != null) lockFile.Dispose();
      // ExitThread ends Application.Run; ExitThreadCore then sees stopping and does not call Quit
      // again.
      ExitThread();
    }

    /// <summary>
    /// If the loop ends by any other path, Quit still runs once before the base exit.
    /// </summary>
    protected override void ExitThreadCore() { if (!stopping) Quit(); base.ExitThreadCore(); }

    // ---- Processes ---------------------------------------------------------

    ProcessStartInfo Info(string file, string arguments, string workingDir) {
      // Base settings for every child: no window, output captured as UTF-8, and an environment
      // pointing the data folder, PHP's config search (PHPRC) and temp files at home, with bundled
      // php and mariadb first on PATH.
      var info = new ProcessStartInfo(file, arguments) {
        UseShellExecute = false,
        CreateNoWindow = true,
        WorkingDirectory = workingDir,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardOutputEncoding = Encoding.UTF8
      };
      info.EnvironmentVariables["ZENSAREN_HOME"] = home;
      info.EnvironmentVariables["PHPRC"] = Path.Combine(home, "conf");
      info.EnvironmentVariables["PATH"] = Path.Combine(runtime, "php") + ";" +
        Path.Combine(runtime, "mariadb", "bin") + ";" + Environment.GetEnvironmentVariable("PATH");
      info.EnvironmentVariables["TEMP"] = Path.Combine(home, "tmp");
      info.EnvironmentVariables["TMP"] = Path.Combine(home, "tmp");
      return info;
    }

    // Output is NOT redirected for long-running services: a redirected pipe
    // nobody reads fills up (Apache logs every request) and freezes the child.
    Process StartChild(string file, string arguments, string workingDir) {
      var info = Info(file, arguments, workingDir);
      info.RedirectStandardOutput = false;
      info.RedirectStandardError = false;
      info.StandardOutputEncoding = null;
      // Added to children at once so Quit can stop it; Process.Start throws if the file is
      // missing, and the caller's catch handles that.
      var p = Process.Start(info);
      children.Add(p);
      Log("started " + Path.GetFileName(file) + " (" + p.Id + ")");
      return p;
    }

    /// <summary>
    /// Returns the exit code, or -1 after killing a tool that outlived timeout milliseconds; output
    /// is logged only for non-zero codes.
    /// </summary>
    int RunAndWait(string file, string arguments, string workingDir, int timeout) {
      using (var p = Process.Start(Info(file, arguments, workingDir))) {
        // Both streams are read on their own threads, so a full pipe cannot hold the tool and the
        // timed wait applies.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(timeout)) { try { p.Kill(); } catch { } return -1; }
        if (p.ExitCode != 0) Log(Path.GetFileName(file) + " said: " + output.Result + error.Result);
        return p.ExitCode;
      }
    }

    Tuple<int, string> PhpRun(string workingDir, params string[] arguments) {
      // Each argument is quoted with inner quotes backslash-escaped and empty ones dropped:
      // script, "migrate" and "" become "script" "migrate". The first argument is always the
      // script.
      string args = string.Join(" ", arguments.Where(a => a != "").Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
      using (var p = Process.Start(Info(php, args, workingDir))) {
        // Reading stderr only after stdout would deadlock on a full pipe if
        // PHP had something to say before it was done; ReadToEnd runs on its
        // own thread instead.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(600000);
        // Logs the script name and first argument with the code, such as "php desktop-setup.php
        // migrate (3): ...".
        if (p.ExitCode != 0) Log("php " + Path.GetFileName(arguments[0]) + " " + (arguments.Length > 1 ? arguments[1] : "") + " (" + p.ExitCode + "): " + output + err.Result);
        return Tuple.Create(p.ExitCode, output);
      }
    }

    // PHP step that must succeed: its answer is "key=value" lines.
    string Php(string script, params string[] arguments) {
      // Runs in the script's own folder and throws on a non-zero code, using PHP's error= line as
      // the message when it has one.
      var r = PhpRun(Path.GetDirectoryName(script), new[] { script }.Concat(arguments).ToArray());
      if (r.Item1 != 0) throw new Exception(Value(r.Item2, "error") != "" ? Value(r.Item2, "error")
        : T("A setup step failed. See ", "Стъпка от подготовката не успя. Вижте ") + Path.Combine(home, "logs", "launcher.log"));
      return r.Item2;
    }

    /// <summary>
    /// Merges key=value lines into setup: later keys overwrite earlier ones, lines without = or
    /// starting with = are skipped, and values keep any further = signs. "db_port=3307\r" stores
    /// 3307, because Trim removes the carriage return.
    /// </summary>
    void Step(string name, string answer) {
      foreach (string line in answer.Split('\n')) {
        int eq = line.IndexOf('=');
        if (eq > 0) setup[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
      }
      Log(name + " done");
    }

    // Services left behind by an earlier run would keep the ports this one
    // needs. Only processes started from THIS installation's runtime folder
    // are touched.
    void KillLeftovers() {
      // Processes whose module path cannot be read, for example on access denied, are skipped by
      // the catch.
      foreach (string name in new[] { "httpd", "mariadbd", "mysqld", "php" }) {
        foreach (var p in Process.GetProcessesByName(name)) {
          try {
            // Prefix match on the runtime folder, ignoring case.
            if (p.MainModule.FileName.StartsWith(runtime, StringComparison.OrdinalIgnoreCase)) {
              p.Kill(); p.WaitForExit(10000);
              Log("stopped a leftover " + name + " (" + p.Id + ")");
            }
          } catch { }
        }
      }
    }

    /// <summary>
    /// taskkill /T /F ends the process and its child tree, then the handle gets up to five more
    /// seconds to report exit; every error is swallowed.
    /// </summary>
    static void StopChild(Process p) {
      if (p == null) return;
      try {
        if (p.HasExited) return;
        using (var k = Process.Start(new ProcessStartInfo("taskkill", "/PID " + p.Id + " /T /F") {
          UseShellExecute = false, CreateNoWindow = true })) k.WaitForExit(10000);
        p.WaitForExit(5000);
      } catch { }
    }

    static void WaitForPort(int port, int timeout) {
      DateTime stop = DateTime.Now.AddMilliseconds(timeout);
      while (DateTime.Now < stop) {
        try { using (var c = new TcpClient("127.0.0.1", port)) return; }
        catch { Thread.Sleep(300); }
      }
      throw new Exception(T("Zensaren's web server did not start on port " + port + ". See the logs in the data folder.",
        "Уеб сървърът на Zensaren не стартира на порт " + port + ". Вижте журналите в папката с данни."));
    }

    /// <summary>
    /// Returns the first path that exists, in order; the error names the first, preferred path.
    /// </summary>
    static string FirstExisting(params string[] paths) {
      foreach (string p in paths) if (File.Exists(p)) return p;
      throw new FileNotFoundException(T("Missing from the program folder: ", "Липсва в папката на програмата: ") + paths[0]);
    }

    /// <summary>
    /// The first line starting with key= wins; a null answer or a missing key gives "". For
    /// "url=a\r\nerror=", the error value is "".
    /// </summary>
    static string Value(string answer, string key) {
      foreach (string line in (answer ?? "").Split('\n')) if (line.StartsWith(key + "=")) return line.Substring(key.Length + 1).Trim();
      return "";
    }

    /// <summary>
    /// Any read error, including a missing file, returns the fallback.
    /// </summary>
    static string ReadOr(string file, string fallback) { try { return File.ReadAllText(file); } catch { return fallback; } }

    /// <summary>
    /// Reads the whole file; a file shorter than lines returns all its lines.
    /// </summary>
    static IEnumerable<string> Tail(string file, int lines) {
      try { return File.ReadAllLines(file).Reverse().Take(lines).Reverse(); }
      catch { return new[] { "(none)" }; }
    }

    /// <summary>
    /// An exception from HasExited counts as no.
    /// </summary>
    static string Alive(Process p) { try { return p != null && !p.HasExited ? "yes" : "no"; } catch { return "no"; } }

    /// <summary>
    /// Appends one timestamped line to logs\launcher.log, creating the folder if needed; logging
    /// errors are ignored, so they never replace the error being reported.
    /// </summary>
    void Log(string message) {
      try {
        Directory.CreateDirectory(Path.Combine(home, "logs"));
        File.AppendAllText(Path.Combine(home, "logs", "launcher.log"),
          DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
      } catch { }
    }

    /// <summary>
    /// Always logged; shown for 8 seconds on the UI thread unless headless.
    /// </summary>
    void Balloon(string message) {
      Log(message);
      if (headless || tray == null) return;
      Ui(() => tray.ShowBalloonTip(8000, "Zensaren", message, ToolTipIcon.Info));
    }

    /// <summary>
    /// The message box blocks whatever thread calls Fail until it is closed.
    /// </summary>
    void Fail(string message) {
      exitCode = 1;
      Log("error: " + message);
      if (!headless) MessageBox.Show(message, "Zensaren", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    Icon LoadIcon() { try { return new Icon(Path.Combine(baseDir, "zensaren.ico")); } catch { return SystemIcons.Application; } }
    /// <summary>
    /// Post, not Send: the caller does not wait, and actions run in posting order on the UI thread.
    /// </summary>
    void Ui(Action action) { ui.Post(delegate { action(); }, null); }
  }
}
