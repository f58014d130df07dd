/*
 * Holds one static app id field, LogFilter.App, shared across the process.
 */
namespace Sentinel.Ui;

public static class LogFilter {
  public static long App;
}
