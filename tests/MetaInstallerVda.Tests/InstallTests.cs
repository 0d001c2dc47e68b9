/*
 * Runs quiet installs and checks what they leave in the registry. The WindowsInstaller class
 * records each package under Uninstall\<package file name> together with the command line it was
 * given. The tests cover the properties passed to the agent package, the version and post-install
 * check entries under the product key, which packages each OS edition selects, and the reuse of an
 * earlier install location.
 */
using System;
using System.IO;
using Obrotro.MetaInstaller.Analytics.Session;
using Obrotro.MetaInstaller.DataModels;
using Obrotro.MetaInstaller.Properties;
using Xunit;

namespace Obrotro.MetaInstaller.Tests
{
  public class InstallTests : Machine
  {
    [Fact]
    public void QuietInstallRecordsTheAgent()
    {
      Directory.CreateDirectory(Controller.SessionFolder);
      Assert.Equal(0, Run("/QUIET", "/CONTROLLERS", "ddc1,ddc2", "/ENABLE_HDX_PORTS"));
      // Mono writes a registry key to disk when its handle is closed.
      Assert.True(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"),
                                           @"LocalMachine/software/obrotro/obrotro virtual desktop agent/verifyvdamsiinstallationstatus/values.xml")));

      // The command line is compared exactly: INSTALLDIR comes first, the commas in /CONTROLLERS
      // become spaces, and /ENABLE_HDX_PORTS becomes ENABLE_HDX_PORTS="1".
      Assert.Equal("INSTALLDIR=\"" + InstallationEnvironment.UserPrefs.InstallDirectory + "\" CONTROLLERS=\"ddc1 ddc2\" ENABLE_HDX_PORTS=\"1\"",
                   Value(Uninstall + "IcaManagementWS", "CommandLine"));
      Assert.Equal(InstallationManager.ThisVersion.ToString(), Value(Product, "Version"));
      Assert.Equal("VerifyVdaMsiInstallStatus.exe", Value(Product + @"\VerifyVdaMsiInstallationStatus", "TestName"));
      // The post-install check is registered by executable name, with a location under the
      // installer's own directory.
      Assert.EndsWith(ProductName.Vda.MetaInstallerInstallationDirectory, Value(Product + @"\VerifyVdaMsiInstallationStatus", "TestLocation"));
      Assert.False(Directory.Exists(Controller.SessionFolder));
    }

    /// <summary>
    /// The row values are InstallationType, EditionID, the ICA management package expected (null
    /// for none) and whether the backup package is expected. On the embedded edition nothing is
    /// installed at all, yet the run still returns 0.
    /// </summary>
    [Theory]
    [InlineData("Client", "Enterprise", "IcaManagementWS", true)]
    [InlineData("Server", "ServerDatacenter", "IcaManagementTS", true)]
    [InlineData("Client", "ServerRdsh", "IcaManagementTS", false)]
    [InlineData("Embedded", "Other", null, false)]
    public void TheOsChoosesTheComponents(string installationType, string editionId, string icaManagement, bool restore)
    {
      Edition(installationType, editionId);
      // Plugins\Extra.msi is installed as the package "Extra" alongside the agent.
      AddPlugin("Extra");
      Assert.Equal(0, Run("/QUIET", "/INCLUDEADDITIONAL", NonLocalizedResources.ComponentRendezvousV2, "/ENABLERESTORE"));

      foreach (string name in new[] { "IcaManagementWS", "IcaManagementTS" })
      {
        Assert.Equal(name == icaManagement, Value(Uninstall + name, "CommandLine") != null);
      }
      Assert.Equal(icaManagement != null, Value(Uninstall + "Extra", "CommandLine") != null);
      Assert.Equal(icaManagement != null, Value(Uninstall + NonLocalizedResources.ComponentRendezvousV2, "CommandLine") != null);
      // /ENABLERESTORE installs the backup package only on the client Enterprise and server
      // Datacenter rows.
      Assert.Equal(restore, Value(Uninstall + NonLocalizedResources.ComponentCtxBackup, "CommandLine") != null);
    }

    [Fact]
    public void ASecondInstallKeepsTheOldLocation()
    {
      // A location left by an earlier install must win over the default directory and be passed as
      // INSTALLDIR.
      Set(Uninstall + "IcaManagementWS", "InstallLocation", "D:\\Agent");
      Assert.Equal(0, Run("/QUIET"));
      Assert.StartsWith("INSTALLDIR=\"D:\\Agent\"", Value(Uninstall + "IcaManagementWS", "CommandLine"));
    }
  }
}
