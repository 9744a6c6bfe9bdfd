/*
 * Runs the desktop app as one instance per session; with --quit it signals a running instance to
 * exit and waits for it to close.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using System.Threading;

namespace Zensaren.Desktop {
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if(args.Contains("--quit")) {
                EventWaitHandle quit;
                if(EventWaitHandle.TryOpenExisting(@"Local\ZensarenDesktopQuit", out quit)) {
                    quit.Set();
                    // Polls up to 120 times at 500 ms, about 60 seconds in total, and stops early
                    // once the instance mutex no longer exists.
                    for(int index = 0; index < 120; index++) {
                        Mutex running;
                        if(!Mutex.TryOpenExisting(@"Local\ZensarenDesktop", out running)) break;
                        // Releasing this handle matters, since an open handle would keep the named
                        // mutex alive and the loop would never see it vanish.
                        running.Dispose();
                        Thread.Sleep(500);
                    }
                }
                return 0;
            }
            bool first;
            // The first flag is true only when this call created the mutex, meaning no other
            // instance is running.
            using(Mutex singleInstance = new Mutex(true, @"Local\ZensarenDesktop", out first)) {
                Launcher launcher = new Launcher(args);
                if(!first) {
                    launcher.OpenRunning();
                    return 0;
                }
                return launcher.Run();
            }
        }
    }
}
