/*
 * Installs the agent, then runs the maintenance modes /REMOVE, /RECONFIGURE and /COMPONENTS and
 * checks the Uninstall and product keys. It also covers refusals of a partial component choice,
 * which depend on the product version stored in the registry, and products whose upgrade code
 * blocks the install.
 */
using Microsoft.Win32;
using Obrotro.MetaInstaller.Properties;
using Xunit;

namespace Obrotro.MetaInstaller.Tests
{
  public class MaintenanceTests : Machine
  {
    [Fact]
    public void RemoveTakesAwayTheAgent()
    {
      AddPlugin("Extra");
      Assert.Equal(0, Run("/QUIET"));
      // The removal passes REMOVE=ALL, which deletes each package's Uninstall key; the product key
      // must be gone as well.
      Assert.Equal(0, Run("/QUIET", "/REMOVE"));

      Assert.Null(Value(Uninstall + "IcaManagementWS", "CommandLine"));
      Assert.Null(Value(Uninstall + "Extra", "CommandLine"));
      Assert.Null(Registry.LocalMachine.OpenSubKey(Product));
    }

    [Fact]
    public void ReconfigureHandsOnTheNewSettingsAndSkipsThePostInstallSteps()
    {
      Assert.Equal(0, Run("/QUIET", "/CONTROLLERS", "old"));
      Registry.LocalMachine.DeleteSubKeyTree(Product + @"\VerifyVdaMsiInstallationStatus");
      Assert.Equal(0, Run("/QUIET", "/RECONFIGURE", "/CONTROLLERS", "new"));

      Assert.Contains("CONTROLLERS=\"new\"", Value(Uninstall + "IcaManagementWS", "CommandLine"));
      Assert.Null(Registry.LocalMachine.OpenSubKey(Product + @"\VerifyVdaMsiInstallationStatus"));
    }

    [Fact]
    public void AGroupAloneIsInstalledBesideTheAgent()
    {
      AddPlugin("Extra");
      // An existing InstallLocation makes the agent look installed, so the lower-case group name
      // alone installs only Extra.
      Set(Uninstall + "IcaManagementWS", "InstallLocation", "C:\\Agent");
      Assert.Equal(0, Run("/QUIET", "/COMPONENTS", "plugins"));

      Assert.NotNull(Value(Uninstall + "Extra", "CommandLine"));
      Assert.Null(Value(Uninstall + "IcaManagementWS", "CommandLine"));
    }

    /// <summary>
    /// The row values are the stored version (null for none, "this" for the running version), the
    /// mode and the expected message. Every row must exit with 2 and leave Extra uninstalled.
    /// </summary>
    [Theory]
    [InlineData(null, "/REMOVE", "RemoveUsingARPOldVersion")]
    [InlineData("0.9", "/REMOVE", "RemoveUsingARPOldVersion")]
    [InlineData("this", "/REMOVE", "RemoveUsingARPWrongComponents")]
    [InlineData(null, "/QUIET", "CantInstallVdaComponents")]
    [InlineData("0.9", "/QUIET", "PerformUpgradeFirst")]
    public void APartialChoiceIsRefused(string installedVersion, string mode, string message)
    {
      AddPlugin("Extra");
      if (installedVersion != null)
      {
        Set(Product, "Version", installedVersion == "this" ? InstallationManager.ThisVersion.ToString() : installedVersion);
      }
      Assert.Equal(2, Run("/QUIET", mode, "/COMPONENTS", "PLUGINS"));
      // These messages are compared in full, with no cut at a placeholder.
      Assert.StartsWith(Resources.ResourceManager.GetString(message), Output);
      Assert.Null(Value(Uninstall + "Extra", "CommandLine"));
    }

    /// <summary>
    /// The first row's code blocks the install at 7.1. The second row differs from it in letter
    /// case and version and is allowed. The InstallationManager constant blocks at 1.0, and an
    /// unrelated code is allowed.
    /// </summary>
    [Theory]
    [InlineData("{0A4BBEEF-2958-44C8-9EF7-4C2C0ADC3D6E}", "7.1", 2)]
    [InlineData("{0a4bbeef-2958-44c8-9ef7-4c2c0adc3d6e}", "300.0", 0)]
    [InlineData(InstallationManager.MpsXenAppUpgradeCode, "1.0", 2)]
    [InlineData("{11111111-2958-44C8-9EF7-4C2C0ADC3D6E}", "7.1", 0)]
    public void AnIncompatibleProductStopsTheInstall(string upgradeCode, string version, int exitCode)
    {
      Set(Uninstall + "Other", "UpgradeCode", upgradeCode);
      Set(Uninstall + "Other", "DisplayVersion", version);

      Assert.Equal(exitCode, Run("/QUIET"));
      Assert.Equal(exitCode == 0, Value(Uninstall + "IcaManagementWS", "CommandLine") != null);
    }
  }
}
