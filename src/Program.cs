/*
 * The start: --demo shows demonstration data; the exit code is NeedsLicence when Sentinel closes while its licence
 * does not let it run.
 */
using Sentinel.Core;
using Sentinel.Ui;

namespace Sentinel;

public static class Program {
  private const int NeedsLicence = 2;

  [STAThread]
  public static int Main(string[] args) {
    Demo.Enabled = args.Contains("--demo");
    new App().Run();
    return Licensing.Status.CanRun ? 0 : NeedsLicence;
  }
}
