/*
 * Runs the installer's Main through Machine.Run with /QUIET and checks several things: how the
 * parser fills InstallationEnvironment.UserPrefs, which message and exit code each refusal gives,
 * how web tokens are validated, and what the pre-parse step takes from the registry. Each test
 * starts from the registry state the Machine constructor leaves. It then reads UserPrefs, the
 * captured Output or the CommandLine value that an installed package leaves under its Uninstall
 * key.
 */
using System.IO;
using System.Linq;
using Obrotro.MetaInstaller.OS;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Utilities;
using Obrotro.MetaInstaller.Vda.Enums;
using Xunit;

namespace Obrotro.MetaInstaller.Tests
{
  public class CommandLineTests : Machine
  {
    [Fact]
    public void EachSwitchSetsItsPreference()
    {
      Assert.Equal(0, Run("/quiet", "/CONTROLLERS", "'ddc1,,ddc2'", "/PORTNUMBER", "8080", "/MASTERPVSIMAGE", "/INCLUDEADDITIONAL",
                          "obrotro rendezvous v2", "/ENABLERESTORE", "/PROXYCONFIG", "x", "/ENABLE_SS_PORTS", "/WEM_SERVER"));

      UserPrefs prefs = InstallationEnvironment.UserPrefs;
      Assert.Equal("ddc1 ddc2", prefs.ControllerNames);
      Assert.Equal(8080, prefs.WcfPort);
      Assert.Equal(VdaEnvironment.MasterPVSImage, prefs.VdaEnvironmentMode);
      // The list is compared in order and holds the rendezvous component twice, so a repeated
      // entry is kept rather than collapsed.
      Assert.Equal(new[] { NonLocalizedResources.ComponentRendezvousV2, NonLocalizedResources.ComponentCtxBackup, NonLocalizedResources.ComponentRendezvousV2 },
                   prefs.IncludeAdditionalComponentsList);
      // Besides the environment mode, /MASTERPVSIMAGE must also set MasterImage.
      Assert.True(prefs.EnableRestore && prefs.MasterImage && prefs.ConfigureScreenSharingPorts);
      Assert.Equal("x", prefs.RendezvousProxyConfig);
      // /WEM_SERVER is still accepted, since the run returns 0, but it writes the deprecation
      // message, which is read back from the log file.
      Assert.Contains(string.Format(Resources.DeprecatedCLParameter, "WEM_SERVER"), File.ReadAllText(Log.LogFile));
    }

    /// <summary>
    /// Each row gives the exit code, the resource key of the expected message and the arguments
    /// that follow /QUIET. A switch that needs a value counts as missing its value when another
    /// switch follows it. Under the client edition set by the constructor, /SERVERVDI is refused as
    /// unrecognised.
    /// </summary>
    [Theory]
    [InlineData(2, "CmdLineUnrecognisedArgument", "/BOGUS")]
    [InlineData(2, "CmdLineUnrecognisedArgument", "ddc1")]
    [InlineData(2, "CmdLineInvalidPort", "/PORTNUMBER", "70000")]
    [InlineData(2, "CmdLineMissingParameter", "/PORTNUMBER")]
    [InlineData(2, "CmdLineMissingParameter", "/CONTROLLERS", "/ENABLE_HDX_PORTS")]
    [InlineData(2, "CmdLineError", "/CONTROLLERS", "a", "/SITE_GUID", "g")]
    [InlineData(2, "CmdLineError", "/MASTERIMAGE", "/REMOTEPC")]
    [InlineData(2, "CmdLineError", "/WEBSOCKETTOKEN", "eyJhIjoxfQ.eyJiIjoyfQ.c2ln", "/MASTERMCSIMAGE")]
    [InlineData(2, "CmdLineInvalidToken", "/WEBSOCKETTOKEN", "eyJhIjoxfQ.c2ln")]
    [InlineData(2, "CmdLineInvalidComponentName", "/INCLUDEADDITIONAL", "Obrotro Backup,Nothing")]
    [InlineData(2, "CmdLineInvalidComponentName", "/COMPONENTS", "VDA,Nothing")]
    [InlineData(3, "PvdUnsupportedComponent", "/BASEIMAGE")]
    [InlineData(2, "MCSIOUnsupportedCmdLine", "/INSTALL_MCSIO_DRIVER")]
    [InlineData(2, "CmdLineUnrecognisedArgument", "/SERVERVDI")]
    public void RefusalsGiveTheirMessageAndExitCode(int exitCode, string message, params string[] args)
    {
      Assert.Equal(exitCode, Run(new[] { "/QUIET" }.Concat(args).ToArray()));
      // Messages may hold format placeholders, so only the text before the first '{' is compared.
      // For a message "Port {0} is invalid" this checks "Port ".
      Assert.StartsWith(Resources.ResourceManager.GetString(message).Split('{')[0], Output);
      // Installing records CommandLine under the package's Uninstall key, so null shows that no
      // install ran after the refusal.
      Assert.Null(Value(Uninstall + "IcaManagementWS", "CommandLine"));
    }

    [Fact]
    public void HelpIsShown()
    {
      // /? returns 0, and the help text must be printed to the console.
      Assert.Equal(0, Run("/QUIET", "/?"));
      Assert.Contains(Vda.Properties.Resources.HelpText, Output);
    }

    /// <summary>
    /// A null problem means the token must pass. Otherwise the row gives the resource key of the
    /// expected message: an empty middle part and a trailing '+' give one error, and parts that are
    /// not JSON give the other.
    /// </summary>
    [Theory]
    [InlineData("eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiJwYyJ9.c2ln", null)]
    [InlineData("eyJhIjoxfQ..c2ln", "TokenNotThreeParts")]
    [InlineData("eyJhIjoxfQ.eyJiIjoyfQ.c2ln+", "TokenNotThreeParts")]
    [InlineData("YWJj.eyJiIjoyfQ.c2ln", "TokenPartNotJson")]
    [InlineData("eyJhIjoxfQ.W10.c2ln", "TokenPartNotJson")]
    public void WebTokensAreChecked(string token, string problem)
    {
      string message;
      Assert.Equal(problem == null, CoreUtilities.ValidateVdaWebToken(token, out message));
      if (problem != null)
      {
        Assert.StartsWith(Resources.ResourceManager.GetString(problem).Split('{')[0], message);
      }
    }

    /// <summary>
    /// BIOS manufacturer and product pairs. The first two rows count as virtual machines and get
    /// MasterMCSImage, the third gets RemotePc, and only the first is flagged as VMware.
    /// </summary>
    [Theory]
    [InlineData("VMware, Inc.", "VMware Virtual Platform", true, VdaEnvironment.MasterMCSImage)]
    [InlineData("Microsoft Corporation", "Virtual Machine", false, VdaEnvironment.MasterMCSImage)]
    [InlineData("Dell Inc.", "OptiPlex", false, VdaEnvironment.RemotePc)]
    public void PreParseDetectsTheMachine(string manufacturer, string product, bool vmware, VdaEnvironment environment)
    {
      Set(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer", manufacturer);
      Set(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", product);
      // /? stops the run before any install, so only the pre-parse and parse results are checked.
      // /virtualmachine is what sets UserOverridenVirtualMachine.
      Run("/QUIET", "/?", "/virtualmachine");

      Assert.Equal(environment, InstallationEnvironment.UserPrefs.VdaEnvironmentMode);
      Assert.Equal(environment == VdaEnvironment.MasterMCSImage, InstallationEnvironment.UserPrefs.IsVirtualMachine);
      Assert.Equal(vmware, InstallationEnvironment.UserPrefs.IsVMWareVirtualMachine);
      Assert.True(InstallationEnvironment.UserPrefs.UserOverridenVirtualMachine);
    }

    [Fact]
    public void PreParseTakesTheStoredEnvironmentAndServerVdi()
    {
      Edition("Server", "ServerDatacenter");
      // The stored environment is written as the enum's int value. Since the constructor deletes
      // HARDWARE\DESCRIPTION, no BIOS values compete with it.
      Set(@"Software\Obrotro\MetaInstall", "VdaEnvironment", (int)VdaEnvironment.RemoteWebSocket);
      Run("/QUIET", "/?", "/SERVERVDI");

      Assert.Equal(VdaEnvironment.RemoteWebSocket, InstallationEnvironment.UserPrefs.VdaEnvironmentMode);
      Assert.True(InstallationEnvironment.UserPrefs.IsServerVdi);
    }
  }
}
