// Stand-in for Windows Installer (msi.dll), which this machine does not have. It reads no package:
// installing records the product under the Uninstall key by the package's file name, with the
// INSTALLDIR property as its InstallLocation and the command line it got; REMOVE=ALL deletes it.
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller
{
  internal static class WindowsInstaller
  {
    private const uint ErrorUnknownProduct = 1605;

    public static uint MsiInstallProduct(string packagePath, string commandLine)
    {
      string key = MsiComponent.UninstallKey + @"\" + Path.GetFileNameWithoutExtension(packagePath);
      if (Regex.IsMatch(commandLine, @"\bREMOVE=ALL\b"))
      {
        using (RegistryKey product = Registry.LocalMachine.OpenSubKey(key))
        {
          if (product == null)
          {
            return ErrorUnknownProduct;
          }
        }
        Registry.LocalMachine.DeleteSubKeyTree(key);
        return 0;
      }

      using (RegistryKey product = Registry.LocalMachine.CreateSubKey(key))
      {
        Match installDir = Regex.Match(commandLine, "INSTALLDIR=\"((?:[^\"]|\"\")*)\"");
        product.SetValue("InstallLocation", installDir.Groups[1].Value.Replace("\"\"", "\""));
        product.SetValue("CommandLine", commandLine);
      }
      return 0;
    }
  }
}
