/*
 * Builds the application and parses with /? so nothing installs, then drives the wizard view
 * model. It checks that the listed groups and the prerequisites follow the selection, and that
 * Install installs only what stays selected.
 */
using System.Linq;
using Obrotro.MetaInstaller.DataModels;
using Obrotro.MetaInstaller.Vda;
using Xunit;

namespace Obrotro.MetaInstaller.Tests
{
  public class WizardTests : Machine
  {
    [Fact]
    public void TheWizardInstallsTheSelectedGroups()
    {
      AddPlugin("Extra");
      var application = new MetainstallerVdaApplication(new string[0]);
      application.Main(new[] { "/QUIET", "/?" });
      var wizard = application.CreateWizardViewModel();

      Assert.Equal(new[] { "VDA", "PLUGINS" }, wizard.DataModel.ComponentGroups.Select(group => group.Group.Name));
      Assert.Equal(new[] { "IcaManagementWS", "Extra" }, wizard.DataModel.Prerequisites);
      wizard.DataModel.ComponentGroups[1].IsSelected = false;
      Assert.Equal(new[] { "IcaManagementWS" }, wizard.DataModel.Prerequisites);

      wizard.Install();
      Assert.Equal(InstallResult.Success, wizard.Result);
      Assert.NotNull(Value(Uninstall + "IcaManagementWS", "CommandLine"));
      Assert.Null(Value(Uninstall + "Extra", "CommandLine"));
    }
  }
}
