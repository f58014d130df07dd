/*
 * Declares the static Program class with one private integer constant.
 */
using Microsoft.Win32;
using Sentinel.Core;
using Sentinel.Ui;

namespace Sentinel;

public static class Program {
  private const int NeedsLicence = 2;
}
