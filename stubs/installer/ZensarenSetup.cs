// Stand-in for the Zensaren installer (ZensarenSetup-<version>.exe), a managed program so that Mono starts the
// downloaded file: it records the arguments it was started with in $ZENSAREN_STUB_LOG, as the stand-ins of
// Edge and Explorer do. Build: mcs -out:ZensarenSetup.exe ZensarenSetup.cs
using System;
using System.IO;

static class ZensarenSetup {
  static void Main(string[] args) {
    File.AppendAllText(Environment.GetEnvironmentVariable("ZENSAREN_STUB_LOG") ?? "/tmp/zensaren-stubs.log",
      "installer " + string.Join(" ", args) + "\n");
  }
}
