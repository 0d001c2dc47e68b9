/*
 * Runs the VDA installer, then, for an install, records a verification executable in the registry
 * and passes the exit code to a cleanup call. MetainstallerVdaApplication fills in hooks of a base
 * installer application. These hooks pick default component groups by OS kind, list incompatible
 * products, show the add/remove page, check preselected components against the install mode and
 * build the wizard view model. VdaArgumentParser registers its switches in its constructor.
 * PreParse reads a few flags straight from the raw arguments and derives the environment mode.
 * Parse sends each switch to ParseVdaArguments, which writes into the shared
 * InstallationEnvironment.UserPrefs. Two parser fields make the master-image switches and the
 * remote switches exclusive: the family seen first wins, and a later switch from the other family
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using Obrotro.MetaInstaller.Analytics.Session;
using Obrotro.MetaInstaller.DataModels;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.OS;
using Obrotro.MetaInstaller.UI;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Pages.Common.Views;
using Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels;
using Obrotro.MetaInstaller.Utilities;
using Obrotro.MetaInstaller.Vda.Components;
using Obrotro.MetaInstaller.Vda.ComponentGroups;
using Obrotro.MetaInstaller.Vda.Enums;
using Obrotro.MetaInstaller.WizardFramework;
using Unity;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Vda
{
  /// <summary>
  /// Process entry point; [STAThread] is needed because WPF windows, such as the modal ARP page
  /// shown by the application, must run on a single-threaded apartment thread.
  /// </summary>
  public static class MetaInstallerVda
  {
    /// <summary>
    /// Parses the command line and launches the installer
    /// </summary>
    /// <param name="args">Command line arguments array as passed by the main entry point</param>
    [STAThread]
    public static int Main(string[] args)
    {
      // The application's own Main runs the whole installer, and its result becomes the process
      // exit code returned below.
      int exitCode = new MetainstallerVdaApplication(args).Main(args);

      // The mode is read after the run, so it reflects what parsing set; for example /RECONFIGURE
      // switches the mode to Reconfigure, and then neither step below runs.
      if (InstallationEnvironment.InstallationMode == InstallMode.Install)
      {
        // AddRegistryEntry catches and logs its own exceptions, so a registry failure never stops
        // the cleanup call that follows it.
        MsiInstallationStatusRegistryEntry.AddRegistryEntry();
        CoreUtilities.RemovedHadronFiles(exitCode);
      }

      return exitCode;
    }
  }


  /// <summary>
  /// Supplies the VDA-specific hooks for the base installer application; most of them read or write
  /// the shared InstallationEnvironment state rather than holding their own fields.
  /// </summary>
  public class MetainstallerVdaApplication : MetaInstallerApplication
  {
    protected override ProductName RegKeyProductName { get { return ProductName.Vda; } }

    public MetainstallerVdaApplication(string[] args) : base(args)
    {
    }

    /// <summary>
    /// Takes the old install location from the ICA management component that matches the OS: the TS
    /// one on a VDA server OS, otherwise the WS one.
    /// </summary>
    protected override string SearchOldInstallLocations()
    {
      return CoreUtilities.IsVdaServerOS
             ? IcaManagementTS.OldInstallLocation
             : IcaManagementWS.OldInstallLocation;
    }

    /// <summary>
    /// Shows the add/remove page as a modal dialog and returns whatever mode its view model holds
    /// when it closes; the nullable result leaves room for no mode at all.
    /// </summary>
    public override InstallMode? ShowArpPage()
    {
      ARPPageViewModel arpVM = new ARPPageViewModel () { VdaSetup = true };
      ARPPageView arpV = new ARPPageView() { DataContext = arpVM };

      // Runs once the window has loaded, so the splash screen is hidden only when the ARP window
      // is actually on screen.
      arpV.Loaded += (sender, args) =>
      {
        HideSplashScreen();
        // splash screen is only shown if this switch is false, so just in case we earlier thought we were
        // displaying the ARP window instead, set this back to be false again now.
        InstallationEnvironment.UserPrefs.NoSplashScreen = false;
      };

      // ShowDialog blocks until the window closes, so the splash screen comes back only after the
      // user has left the ARP page.
      arpV.ShowDialog();

      ShowSplashScreen();

      return arpVM.Result;
    }

    /// <summary>
    /// Builds two entries, each spanning MsiVersion.Min to MsiVersion.Max, so any installed version
    /// of either upgrade code counts as incompatible.
    /// </summary>
    protected override Collection<ProductMsiInfo> CreateIncompatibleProductsList()
    {
      var prodsList = new Collection<ProductMsiInfo>
      {
        new ProductMsiInfo
        {
          UpgradeCode = new Guid("{0A4BBEEF-2958-44C8-9EF7-4C2C0ADC3D6E}"),
          MinVersion = MsiVersion.Min,
          MaxVersion = MsiVersion.Max
        },
        new ProductMsiInfo
        {
          UpgradeCode = new Guid(InstallationManager.MpsXenAppUpgradeCode),
          MinVersion = MsiVersion.Min,
          MaxVersion = MsiVersion.Max
        }
      };

      // The logged count is always 2 here, because the list is fixed above.
      Log.TraceMsg("MetainstallerVdaApplication Incompatible product list populated: {0}", prodsList.Count);

      return prodsList;
    }

    /// <summary>
    /// Returns group types as assembly-qualified names: a VDA workstation OS gets Xds, a VDA server
    /// OS gets Rds, and either one adds the plugin group only when it has components. IsVdaOS is
    /// tested first, so if both checks were true only the workstation groups would be used. On any
    /// other OS the collection comes back empty.
    /// </summary>
    protected override Collection<string> DefaultInstallationComponentGroups
    {
      get
      {
        Collection<string> groups = new Collection<string> ();

        if (CoreUtilities.IsVdaOS)
        {
          groups.Add(typeof(XdsComponentGroup).AssemblyQualifiedName);

          // A throwaway PluginComponentGroup is built just to count its components; e.g. with zero
          // plugins, only the Xds group name is returned.
          if (new PluginComponentGroup(InstallationEnvironment.Manager).Components.Count > 0)
          {
            groups.Add (typeof (PluginComponentGroup).AssemblyQualifiedName);
          }
        }
        else if (CoreUtilities.IsVdaServerOS)
        {
          groups.Add(typeof(RdsComponentGroup).AssemblyQualifiedName);

          if (new PluginComponentGroup(InstallationEnvironment.Manager).Components.Count > 0)
          {
            groups.Add (typeof (PluginComponentGroup).AssemblyQualifiedName);
          }
        }

        return groups;
      }
    }

    /// <summary>
    /// Gives the VDA resource strings the same culture as the shared installer resources, so both
    /// sets of text are localised alike.
    /// </summary>
    public override void SetLanguage()
    {
      Vda.Properties.Resources.Culture = MetaInstaller.Properties.Resources.Culture;
    }

    /// <summary>
    /// A fresh parser is made per call, so its private master/remote flags start false for each
    /// full parse.
    /// </summary>
    protected override void ParseArguments(string[] args)
    {
      VdaArgumentParser argParser = new VdaArgumentParser(args, InstallationEnvironment.AvailableInstallationGroups);
      argParser.Parse();
    }

    /// <summary>
    /// Calls the argument parsing which detects flags which alter the configuration
    /// of the specified options which can be specified and the machine environment.
    /// 
    /// During a standard install, this is not called which leaves the installer in a
    /// normal installation state. 
    /// 
    /// This is so that we can get the full command line before we have displayed any UI.
    /// 
    /// Having called this initially does mean we need to be careful changing stuff when we
    /// run the parsing fully.  In particular, we need to be careful that !InstallationEnvironment.ThisVersionInsalled
    /// is expected to be true or false (in particular, true) so we need to avoid setting this
    /// prematurely.
    /// </summary>
    /// <param name="args">Command line arguments array as passed by the main entry point</param>
    protected override void PreParseArguments(string[] args)
    {
      // Only the narrow pre-parse runs here, so that flags which components depend on are known
      // before any UI appears.
      VdaArgumentParser argParser = new VdaArgumentParser(args, InstallationEnvironment.AvailableInstallationGroups);
      argParser.PreParse();
    }

    protected override InstallResult PerformStartupChecks()
    {
      PerformVirtualMachineCheck();

      return InstallResult.Success;
    }

    private static void PerformVirtualMachineCheck()
    {
    }

    /// <summary>
    /// Returns a localised error message that blocks the run, or null to let it continue. A
    /// resuming installation skips every check.
    /// </summary>
    protected override string CheckSpecifiedComponents
    {
      get
      {
        if (InstallationEnvironment.UserPrefs.InstallationResuming)
        {
          return null;
        }

        // Set when any preselected group is the main Rds or Xds group, which stands for the full
        // component set.
        bool allComponents = false;
        foreach (IInstallableComponentGroup preselectedComponent in InstallationEnvironment.UserPrefs.PreselectedComponents)
        {
          if (preselectedComponent is RdsComponentGroup || preselectedComponent is XdsComponentGroup)
          {
            allComponents = true;
            break;
          }
        }

        // Counts as complete when nothing was preselected or a main group is among the choices;
        // e.g. preselecting only the plugin group gives Count 1 and allComponents false, so this
        // is false.
        var allPreselectedComponentsProvided = InstallationEnvironment.UserPrefs.PreselectedComponents.Count == 0 ||
                                               allComponents;

        // On uninstall, an older installed version is reported before the component check, so it
        // wins even when the component choice is fine.
        if (InstallationEnvironment.InstallationMode == InstallMode.Uninstall)
        {
          if (!InstallationEnvironment.ThisVersionInstalled)
          {
            return MetaInstaller.Properties.Resources.RemoveUsingARPOldVersion;
          }

          if (!allPreselectedComponentsProvided)
          {
            return MetaInstaller.Properties.Resources.RemoveUsingARPWrongComponents;
          }
        }
        else if (InstallationEnvironment.InstallationMode == InstallMode.Install)
        {
          // Picks the ICA management component by OS type, using the same server/workstation split
          // as SearchOldInstallLocations.
          IInstallableComponent icaManagement = CoreUtilities.IsVdaServerOS
                                              ? InstallationEnvironment.Manager.GetComponent(typeof(IcaManagementTS))
                                              : InstallationEnvironment.Manager.GetComponent(typeof(IcaManagementWS));

          // An install is blocked only when the main group is missing from the choice and ICA
          // management is not already present; for example, plugin-only on a clean machine fails,
          // but plugin-only on top of an existing install passes. Reconfigure and any other mode
          // fall through to null.
          if (!allPreselectedComponentsProvided && !icaManagement.AlreadyInstalled)
          {
            // we don't display a warning because it confuses the issue as to whether ic_root_ext has failed
            // install.
            if (InstallationEnvironment.Upgrading)
            {
              return MetaInstaller.Properties.Resources.PerformUpgradeFirst;
            }
            return MetaInstaller.Properties.Resources.CantInstallVdaComponents;
          }
        }
        
        return null;
      }
    }

    /// <summary>
    /// Each available group is wrapped in a view model that shares the one data model. The
    /// prerequisite list is refreshed only after all groups are added, so it sees the whole set.
    /// </summary>
    public override MainWindowViewModel CreateWizardViewModel()
    {
      VdaDataModel dataModel = new VdaDataModel();
      foreach (var componentGroup in InstallationEnvironment.AvailableInstallationGroups)
      {
        dataModel.ComponentGroups.Add(new ComponentGroupViewModel (componentGroup, dataModel));
      }

      dataModel.UpdatePrerequisiteList();

      return new VdaMainWindowViewModel(InstallationEnvironment.Container, dataModel, null, ShortApplicationNameWithVersion);
    }
  }

  /// <summary>
  /// Writes two values under an HKLM subkey of the product key, naming the verification executable
  /// and the folder it lives in.
  /// </summary>
  public static class MsiInstallationStatusRegistryEntry
  {
    private static string exeName = "VerifyVdaMsiInstallStatus.exe";
    /// <summary>
    /// Computed once by the static initializer from whatever InstallDirectory holds when the type
    /// is initialised, not recomputed on each call.
    /// </summary>
    private static string exeLocation = System.IO.Path.Combine(InstallationEnvironment.UserPrefs.InstallDirectory, ProductName.Vda.MetaInstallerInstallationDirectory);

    public static void AddRegistryEntry()
    {
      try
      {
        // If the product key does not exist, OpenSubKey returns null, the call on it throws, and
        // the catch below logs the failure instead.
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Obrotro Virtual Desktop Agent",
          RegistryKeyPermissionCheck.ReadWriteSubTree))
        {
          // CreateSubKey opens the subkey if it already exists, so repeat installs reuse it. The
          // handle is closed at once because the key is reopened below to write the values.
          key.CreateSubKey("VerifyVdaMsiInstallationStatus",
            RegistryKeyPermissionCheck.ReadWriteSubTree).Close();
        }

        // SetValue overwrites any earlier TestName and TestLocation, so the newest install
        // location always replaces an older one.
        using (RegistryKey msiInstallStatusValueKey = Registry.LocalMachine.OpenSubKey(
          @"SOFTWARE\Obrotro\Obrotro Virtual Desktop Agent\VerifyVdaMsiInstallationStatus",
          RegistryKeyPermissionCheck.ReadWriteSubTree))
        {
          msiInstallStatusValueKey.SetValue("TestName", exeName);
          msiInstallStatusValueKey.SetValue("TestLocation", exeLocation);
        }
      }
      catch (Exception)
      {
        Log.TraceMsg("Could not access some parts of the Registry. The location of the VerifyVdaMsiInstallStatus test was not added to the Registry");
      }
    }
  }

  /// <summary>
  /// Adds VDA switches to the shared parser: the constructor registers them, PreParse sets a few
  /// early, and Parse handles each switch through ParseVdaArguments.
  /// </summary>
  internal class VdaArgumentParser : ArgumentParser
  {
    #region Switches

    /// <summary>
    /// Switch names as they appear in the case labels of ParseVdaArguments; a switch handled there
    /// also has an OptionThrows entry in the constructor.
    /// </summary>
    private struct VdaCommandArguments
    {
      public const string DoNotEnableDesktopExperience = "NODESKTOPEXPERIENCE";
      public const string EnableRemoteAssistance = "ENABLE_REMOTE_ASSISTANCE";
      public const string InstallMcsioDriver = "INSTALL_MCSIO_DRIVER";
      public const string IncludeAdditional = "INCLUDEADDITIONAL";
      public const string PortNumber = "PORTNUMBER";
      public const string Reconfigure = "RECONFIGURE";
      public const string RemoveAppDisk = "REMOVE_APPDISK_ACK";
      public const string RemovePvD = "REMOVE_PVD_ACK";
      public const string Optimize = "OPTIMIZE";
      public const string SkipDisableWindowsUpdateService = "SKIPDISABLEWINDOWSUPDATESERVICE";
      public const string SkipHdxDriverCheck = "SKIPHDXDRIVERCHECK";
      public const string UserOverridenVirtualMachine = "VIRTUALMACHINE";
      public const string UserOverridenPhysicalMachine = "PHYSICALMACHINE";
      public const string UserOverridenMediaFeature = "NO_MEDIAFOUNDATION_ACK";
      public const string EnableHdxPorts = "ENABLE_HDX_PORTS";
      public const string EnableUdpPorts = "ENABLE_REAL_TIME_TRANSPORT";
      public const string EnableFramehawkUdpPorts = "ENABLE_FRAMEHAWK_PORT";
      public const string EnableHdxUdpPorts = "ENABLE_HDX_UDP_PORTS";
      public const string EnableHdxTlsDtls = "ENABLE_HDX_TLS_DTLS";
      public const string EnableSsPorts = "ENABLE_SS_PORTS";
      public const string ControllerNames = "CONTROLLERS";
      public const string FarmGUID = "SITE_GUID";
      public const string BaseImage = "BASEIMAGE";
      public const string MasterImage = "MASTERIMAGE";
      public const string MasterMcsImage = "MASTERMCSIMAGE";
      public const string MasterPvsImage = "MASTERPVSIMAGE";
      public const string RemotePc = "REMOTEPC";
      public const string WebSocketToken = "WEBSOCKETTOKEN";
      public const string ServerVDI = "SERVERVDI";
      public const string EnableRestore = "ENABLERESTORE";
      public const string EnableRestoreCleanup = "ENABLERESTORECLEANUP";
      public const string WemServer = "WEM_SERVER";
      public const string WemAgentPort = "WEM_AGENT_PORT";
      public const string WemCachedDataSyncPort = "WEM_CACHED_DATA_SYNC_PORT";
      public const string WemAgentCacheLocation = "WEM_AGENT_CACHE_LOCATION";
      public const string WemAddFirewallRules = "WEM_ADD_FIREWALL_RULES";
      public const string WemCloudConnectors = "WEM_CLOUD_CONNECTORS";
      public const string RendezvousProxyConfig = "PROXYCONFIG";
    }

    #endregion

    /// <summary>
    /// Defines all of the command line arguments used by the VDA installer.
    /// </summary>
    /// <param name="args">Command line arguments array as passed by the main entry point</param>
    /// <param name="availableGroups">The collection of all available installation groups</param>
    public VdaArgumentParser(string[] args, ICollection<IInstallableComponentGroup> availableGroups)
      : base(args, availableGroups)
    {
      // Arguments that don't have subparameters:
      // ENABLE_REMOTE_ASSISTANCE - perform configuration for side-by-side remote assistance
      // INCLUDEADDITIONAL   <followed by a list of components, see product documentation>
      // SKIPDISABLEWINDOWSUPDATESERVICE - instructs installer not to disable service 
      // VIRTUALMACHINE - instructs installer to assume it's running on a VM
      // PHYSICALMACHINE - instructs installer to assume it's running on hardware
      // ENABLE_HDX_PORTS     - configure HDX specific firewall ports
      // ENABLE_SS_PORTS      - configure Screen Sharing firewall ports
      OptionThrows.Add(VdaCommandArguments.ControllerNames, false);
      // The flag passed with each switch is true for only four of them: SITE_GUID, PORTNUMBER,
      // WEBSOCKETTOKEN and PROXYCONFIG. CONTROLLERS and INCLUDEADDITIONAL also read following
      // arguments, but they are registered with false.
      OptionThrows.Add(VdaCommandArguments.EnableRemoteAssistance, false);
      OptionThrows.Add(VdaCommandArguments.EnableHdxPorts, false);
      OptionThrows.Add(VdaCommandArguments.EnableUdpPorts, false);
      OptionThrows.Add(VdaCommandArguments.EnableFramehawkUdpPorts, false);
      OptionThrows.Add(VdaCommandArguments.EnableHdxUdpPorts, false);
      OptionThrows.Add(VdaCommandArguments.EnableHdxTlsDtls, false);
      OptionThrows.Add(VdaCommandArguments.EnableSsPorts, false);
      OptionThrows.Add(VdaCommandArguments.InstallMcsioDriver, false);
      // Arguments that have compulsory subparameters
      // SITE_GUID   <GUID>           - use this GUID for XenApp product installation.  Don't use ControllerNames at same time.
      OptionThrows.Add(VdaCommandArguments.FarmGUID, true);
      // PORTNUMBER   <port_no>      - use this value as the registration port
      OptionThrows.Add(VdaCommandArguments.PortNumber, true);
      // Deprecated switches such as OPTIMIZE and NODESKTOPEXPERIENCE stay registered so that they
      // reach the handler, which logs them instead of rejecting them as unknown.
      OptionThrows.Add(VdaCommandArguments.Reconfigure, false);
      OptionThrows.Add(VdaCommandArguments.Optimize, false);
      OptionThrows.Add(VdaCommandArguments.DoNotEnableDesktopExperience, false);
      OptionThrows.Add(VdaCommandArguments.BaseImage, false);
      OptionThrows.Add(VdaCommandArguments.MasterImage, false);
      OptionThrows.Add(VdaCommandArguments.MasterMcsImage, false);
      OptionThrows.Add(VdaCommandArguments.MasterPvsImage, false);
      OptionThrows.Add(VdaCommandArguments.RemotePc, false);
      OptionThrows.Add(VdaCommandArguments.UserOverridenVirtualMachine, false);
      OptionThrows.Add(VdaCommandArguments.UserOverridenPhysicalMachine, false);
      OptionThrows.Add(VdaCommandArguments.WebSocketToken, true);
      OptionThrows.Add(VdaCommandArguments.ServerVDI, false);
      OptionThrows.Add(VdaCommandArguments.SkipDisableWindowsUpdateService, false);
      OptionThrows.Add(VdaCommandArguments.SkipHdxDriverCheck, false);
      OptionThrows.Add(VdaCommandArguments.UserOverridenMediaFeature, false);
      OptionThrows.Add(VdaCommandArguments.IncludeAdditional, false);
      OptionThrows.Add(VdaCommandArguments.RemoveAppDisk, false);
      OptionThrows.Add(VdaCommandArguments.RemovePvD, false);
      OptionThrows.Add(VdaCommandArguments.EnableRestore, false);
      OptionThrows.Add(VdaCommandArguments.EnableRestoreCleanup, false);
      OptionThrows.Add(VdaCommandArguments.WemServer, false);
      OptionThrows.Add(VdaCommandArguments.WemAgentPort, false);
      OptionThrows.Add(VdaCommandArguments.WemCachedDataSyncPort, false);
      OptionThrows.Add(VdaCommandArguments.WemAgentCacheLocation, false);
      OptionThrows.Add(VdaCommandArguments.WemAddFirewallRules, false);
      OptionThrows.Add(VdaCommandArguments.WemCloudConnectors, false);
      // PROXYCONFIG is registered with true, like the other switches whose value is checked by
      // MissingParamTest.
      OptionThrows.Add(VdaCommandArguments.RendezvousProxyConfig, true);
    }

    public void Parse()
    {
      // Hands ParseVdaArguments to the base Parse as the handler for this installer's switches.
      Parse(ParseVdaArguments);
    }

    /// <summary>
    /// Record which exclusive family has been seen so far; the check depends on order, so the
    /// second family's switch is the one that throws, whichever it is.
    /// </summary>
    bool _masterImageSpecified;
    bool _remotePcSpecified;

    /// <summary>
    /// Called during the uninstall sequence to pass package specified values into the installer.
    /// </summary>
    public override void PreParse()
    {
      // Preparse common arguments
      base.PreParse();

      // Check only a subset of args to ensure they have been specified so components can take their state into account.
      if (Args.Any(arg => String.Compare(arg, "/" + VdaCommandArguments.ServerVDI, StringComparison.OrdinalIgnoreCase) == 0))
      {
        // Matches only the exact text "/SERVERVDI", ignoring case; unlike the full parse, this
        // path does not require a server OS.
        InstallationEnvironment.UserPrefs.IsServerVdi = true;
      }

      // Needed early so components can take the user's virtual-machine override into account
      // before the full parse runs.
      if (Args.Any(arg => String.Compare(arg, "/" + VdaCommandArguments.UserOverridenVirtualMachine, StringComparison.OrdinalIgnoreCase) == 0))
      {
        InstallationEnvironment.UserPrefs.UserOverridenVirtualMachine = true;
      }

      // Both detections are stored whatever switches were given; the full parse can later add user
      // overrides on top of them.
      InstallationEnvironment.UserPrefs.IsVirtualMachine = CoreUtilities.IsVirtualMachine(VMType.All);
      InstallationEnvironment.UserPrefs.IsVMWareVirtualMachine = CoreUtilities.IsVirtualMachine(VMType.VMWARE);

      // A stored VdaEnvironment value is cast directly to the enum and takes precedence over
      // detection.
      if (RegistryUtilities.CheckRegKeyRegValueExists(@"Software\Obrotro\MetaInstall", "VdaEnvironment"))
      {
        InstallationEnvironment.UserPrefs.VdaEnvironmentMode = (VdaEnvironment)RegistryUtilities.GetRegValue(@"Software\Obrotro\MetaInstall", "VdaEnvironment");
      }
      else
      {
        // Without a stored value, the mode comes from detection alone, ignoring the
        // virtual-machine override just read: a VM defaults to MasterMCSImage and hardware to
        // RemotePc. The full parse may later replace this mode.
        if (CoreUtilities.IsVirtualMachine(VMType.All))
        {
          InstallationEnvironment.UserPrefs.VdaEnvironmentMode = VdaEnvironment.MasterMCSImage;
        }
        else
        {
          InstallationEnvironment.UserPrefs.VdaEnvironmentMode = VdaEnvironment.RemotePc;
        }
      }
    }

    /// <summary>
    /// Called with one recognised switch name at a time. Each case updates UserPrefs, or throws
    /// MetaInstallerException with a message and a category string, which ends parsing.
    /// </summary>
    private void ParseVdaArguments(String argSwitch)
    {
      switch (argSwitch)
      {
        case VdaCommandArguments.ServerVDI:
          // The full parse rejects /SERVERVDI on a non-server OS, even though PreParse has already
          // set the same flag without this check.
          if (!CoreUtilities.IsVdaServerOS)
          {
            throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, MetaInstaller.Properties.Resources.CmdLineUnrecognisedArgument,
                                                            "/ServerVDI can only be used with a Server OS "),
                                                            "CmdLineExpectedArgument");
          }
          InstallationEnvironment.UserPrefs.IsServerVdi = true;
          break;

        case VdaCommandArguments.FarmGUID:
          // SITE_GUID and CONTROLLERS exclude each other; whichever comes second finds the other
          // already set and throws.
          if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.ControllerNames))
            {
            throw new MetaInstallerException();
          }
          // The next argument is stored first and then tested, so a missing value is caught by
          // MissingParamTest after the assignment.
          InstallationEnvironment.UserPrefs.FarmGuid = CoreUtilities.ParseString(GetNextArgumentAsString(), ParseAction.NoProcessing);
          MissingParamTest(VdaCommandArguments.FarmGUID, InstallationEnvironment.UserPrefs.FarmGuid);
          break;

        case VdaCommandArguments.ControllerNames:
          if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.FarmGuid))
            {
            throw new MetaInstallerException();
          }
          InstallationEnvironment.UserPrefs.ControllerNames = CoreUtilities.ParseString(GetNextArgumentAsString(),
                                                        ParseAction.ConvertCommasToSpaces, " ");
          // Only leading and trailing single quotes are removed; e.g. "'ddc1 ddc2'" becomes "ddc1
          // ddc2", while quotes inside the text are kept.
          InstallationEnvironment.UserPrefs.ControllerNames = InstallationEnvironment.UserPrefs.ControllerNames.Trim(new[] { '\'' });
          MissingParamTest(VdaCommandArguments.ControllerNames, InstallationEnvironment.UserPrefs.ControllerNames);
          break;

        case VdaCommandArguments.Reconfigure:
          // Changing the mode here also means Main skips the registry entry and the exit-code
          // cleanup, because both only run for Install.
          InstallationEnvironment.InstallationMode = InstallMode.Reconfigure;
          break;

        case VdaCommandArguments.EnableHdxPorts:
          InstallationEnvironment.UserPrefs.ChangeFirewall = true;
          break;

        case VdaCommandArguments.EnableUdpPorts:
          InstallationEnvironment.UserPrefs.ConfigureUdpPorts = true;
          break;

        case VdaCommandArguments.EnableFramehawkUdpPorts:
          // Deprecated switches like this one are logged as errors but accepted, so the
          // installation carries on.
          Log.TraceErr(string.Format(CultureInfo.CurrentCulture, MetaInstaller.Properties.Resources.DeprecatedCLParameter, VdaCommandArguments.EnableFramehawkUdpPorts));
          break;

        case VdaCommandArguments.EnableHdxUdpPorts:
          InstallationEnvironment.UserPrefs.ConfigureHdxUdpPorts = true;
          break;

        case VdaCommandArguments.EnableHdxTlsDtls:
          InstallationEnvironment.UserPrefs.ConfigureHdxTlsDtlsPorts = true;
          break;

        case VdaCommandArguments.EnableSsPorts:
          InstallationEnvironment.UserPrefs.ConfigureScreenSharingPorts = true;
          break;

        case VdaCommandArguments.EnableRemoteAssistance:
          InstallationEnvironment.UserPrefs.ConfigureRemoteAssistance = true;
          break;

        case VdaCommandArguments.InstallMcsioDriver:
          // We need to set result as we are not throwing an exception and setting the problem here
          // to ensure MaFinishRelaunch can detect result and log it in Zipkin as an abject failure
          Analytics.Session.Controller.SetResult(InstallResult.GenericFailure,
            (uint)ResultSubCategory.CmdLine);
          throw new MetaInstallerException(MetaInstaller.Properties.Resources.MCSIOUnsupportedCmdLine,
                                        "CmdLineUnknownArgument");

        case VdaCommandArguments.Optimize:
            Log.TraceErr(string.Format(CultureInfo.CurrentCulture, MetaInstaller.Properties.Resources.DeprecatedCLParameter, VdaCommandArguments.Optimize));
          break;

        case VdaCommandArguments.PortNumber:
          string portStr = CoreUtilities.ParseString(GetNextArgumentAsString(), ParseAction.NoProcessing);
          MissingParamTest(VdaCommandArguments.PortNumber, portStr);
          // Int32.Parse throws its own FormatException or OverflowException for text like "abc" or
          // "99999999999"; a number that parses is then range-checked below.
          int port = Int32.Parse(portStr, CultureInfo.InvariantCulture);
          // The valid range is 0 to 65535 inclusive: 80 is accepted, while 70000 throws
          // InvalidPort.
          if ((port < 0) || (port > 65535))
          {
            throw new MetaInstallerException(MetaInstaller.Properties.Resources.CmdLineInvalidPort, "InvalidPort");
          }
          InstallationEnvironment.UserPrefs.WcfPort = port;
          break;

        case VdaCommandArguments.BaseImage:
          // We need to set result as we are not throwing an exception and setting the problem here
          // to ensure MaFinishRelaunch can detect result and log it in Zipkin as an abject failure
          Analytics.Session.Controller.SetResult(InstallResult.UnsupportedComponent,
            (uint)ResultSubCategory.CmdLine);
          throw new MetaInstallerException(MetaInstaller.Properties.Resources.PvdUnsupportedComponent,
                                            "CmdLineUnsupportedComponent");

        case VdaCommandArguments.DoNotEnableDesktopExperience:
            // The log names "NO_DESKTOP_EXPERIENCE" rather than the switch text, so the message
            // differs from what the user typed.
            Log.TraceErr(string.Format(CultureInfo.CurrentCulture, MetaInstaller.Properties.Resources.DeprecatedCLParameter, "NO_DESKTOP_EXPERIENCE"));
          break;

        case VdaCommandArguments.MasterImage:
        case VdaCommandArguments.MasterMcsImage:
          // MASTERIMAGE and MASTERMCSIMAGE behave the same; either one throws if REMOTEPC or
          // WEBSOCKETTOKEN came earlier. A later switch of that kind will throw instead.
          if (_remotePcSpecified)
            {
            throw new MetaInstallerException();
          }
		  InstallationEnvironment.UserPrefs.MasterImage = true;
          InstallationEnvironment.UserPrefs.VdaEnvironmentMode = VdaEnvironment.MasterMCSImage;
          _masterImageSpecified = true;
          break;

        // Same rules as the MCS case, but selects the PVS environment mode.
        case VdaCommandArguments.MasterPvsImage:
          if (_remotePcSpecified)
            {
            throw new MetaInstallerException();
          }
		  InstallationEnvironment.UserPrefs.MasterImage = true;
          InstallationEnvironment.UserPrefs.VdaEnvironmentMode = VdaEnvironment.MasterPVSImage;
          _masterImageSpecified = true;
          break;

        case VdaCommandArguments.RemotePc:
          // REMOTEPC fails after any master-image switch, and then blocks any master-image switch
          // that follows it.
          if (_masterImageSpecified)
            {
            throw new MetaInstallerException();
          }
		  InstallationEnvironment.UserPrefs.MasterImage = false;
          InstallationEnvironment.UserPrefs.VdaEnvironmentMode = VdaEnvironment.RemotePc;
          _remotePcSpecified = true;
          break;

        case VdaCommandArguments.WebSocketToken:
          // WEBSOCKETTOKEN joins the remote family. The mode is set before the token is read and
          // validated, so a failed validation still leaves RemoteWebSocket behind in UserPrefs,
          // although the exception stops the parse.
          if (_masterImageSpecified)
          {
            throw new MetaInstallerException();
          }
          InstallationEnvironment.UserPrefs.MasterImage = false;
          InstallationEnvironment.UserPrefs.VdaEnvironmentMode = VdaEnvironment.RemoteWebSocket;
		  string webSocketToken = CoreUtilities.ParseString(GetNextArgumentAsString(false), ParseAction.NoProcessing);

          MissingParamTest(VdaCommandArguments.WebSocketToken, webSocketToken);

          string message;
          // The validator's message is put into the localised invalid-token error, so the user
          // sees why the token was refused.
          if (!CoreUtilities.ValidateVdaWebToken(webSocketToken, out message))
          {
            webSocketToken = null;
            throw new MetaInstallerException(String.Format(CultureInfo.CurrentCulture, MetaInstaller.Properties.Resources.CmdLineInvalidToken, message), "CmdLineExpectedArgument");
          }
          webSocketToken = null;
          _remotePcSpecified = true;
          break;

        case VdaCommandArguments.UserOverridenVirtualMachine:
          InstallationEnvironment.UserPrefs.UserOverridenVirtualMachine = true;
          break;
        case VdaCommandArguments.UserOverridenPhysicalMachine:
          InstallationEnvironment.UserPrefs.UserOverridenPhysicalMachine = true;
          break;
        case VdaCommandArguments.UserOverridenMediaFeature:
          InstallationEnvironment.UserPrefs.UserOverridenMediaFeature = true;
          break;
        case VdaCommandArguments.IncludeAdditional:
          // Valid names are added to the include list; the return value is the offending name, or
          // null or empty when every name is valid.
          string invalidName = GetNextArgumentAsComponents(InstallationEnvironment.UserPrefs.IncludeAdditionalComponentsList,
                                                    InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList);
          if (!string.IsNullOrEmpty (invalidName))
          {
            // All valid component names are logged before throwing, so the log shows the user what
            // they could have typed.
            Log.TraceErr("The component '" + invalidName + "' is not a valid /INCLUDEADDITIONAL component name. This is a list of valid Include Additional Components:");
            foreach (string s in InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList)
            {
              Log.TraceErr("   " + s);
            }
            
            throw new MetaInstallerException(MetaInstaller.Properties.Resources.CmdLineInvalidComponentName,
                                             "CmdLineUnsupportedComponent");
          }
          break;
        case VdaCommandArguments.RemoveAppDisk:
          InstallationEnvironment.UserPrefs.RemoveAppDiskAck = true;
          break;
        case VdaCommandArguments.RemovePvD:
          InstallationEnvironment.UserPrefs.RemovePvdAck = true;
          break;
        case VdaCommandArguments.SkipDisableWindowsUpdateService:
          InstallationEnvironment.UserPrefs.SkipDisableWindowsUpdateService = true;
          break;
        case VdaCommandArguments.SkipHdxDriverCheck:
          InstallationEnvironment.UserPrefs.SkipHdxDriverCheck = true;
          break;
        case VdaCommandArguments.EnableRestore:
          //Restore is currently not supported on Windows Multi Session OSs
          if (CoreUtilities.IsAppServerClientCapable)
          {
            Log.TraceMsg("Disabling System Restore as not currently supported on Windows 10/11 Multi Session OS’s.");
            InstallationEnvironment.UserPrefs.EnableRestore = false;
            InstallationEnvironment.UserPrefs.EnableRestoreCleanup = false;
          }
          else
          {
            // Restore pulls the backup component into the include list, so enabling it needs no
            // separate /INCLUDEADDITIONAL entry.
            InstallationEnvironment.UserPrefs.IncludeAdditionalComponentsList.Add(MetaInstaller.Properties.NonLocalizedResources.ComponentCtxBackup);
            InstallationEnvironment.UserPrefs.EnableRestore = true;
          }
          break;
        case VdaCommandArguments.EnableRestoreCleanup:
          //Restore is currently not supported on Windows Multi Session OSs
          if (CoreUtilities.IsAppServerClientCapable)
          {
            Log.TraceMsg("Disabling System Restore as not currently supported on Windows 10/11 Multi Session OS’s.");
            InstallationEnvironment.UserPrefs.EnableRestore = false;
            InstallationEnvironment.UserPrefs.EnableRestoreCleanup = false;
          }
          else
          {
            // The cleanup switch on its own turns on both restore and cleanup; e.g.
            // /ENABLERESTORECLEANUP alone gives EnableRestore and EnableRestoreCleanup true.
            InstallationEnvironment.UserPrefs.IncludeAdditionalComponentsList.Add(MetaInstaller.Properties.NonLocalizedResources.ComponentCtxBackup);
            InstallationEnvironment.UserPrefs.EnableRestore = true;
            InstallationEnvironment.UserPrefs.EnableRestoreCleanup = true;
          }
          break;

        case VdaCommandArguments.WemServer:
          // The WEM switches that follow are all deprecated: each is logged and accepted, and none
          // of them changes UserPrefs.
          Log.TraceErr(string.Format(CultureInfo.CurrentCulture, MetaInstaller.Properties.Resources.DeprecatedCLParameter, VdaCommandArguments.WemServer));
          break;

        case VdaCommandArguments.WemAgentPort:
          Log.TraceErr(string.Format(CultureInfo.CurrentCulture, MetaInstaller.Properties.Resources.DeprecatedCLParameter, VdaCommandArguments.WemAgentPort));
          break;

        case VdaCommandArguments.WemCachedDataSyncPort:
          Log.TraceErr(string.Format(CultureInfo.CurrentCulture, MetaInstaller.Properties.Resources.DeprecatedCLParameter, VdaCommandArguments.WemCachedDataSyncPort));
          break;

        case VdaCommandArguments.WemAgentCacheLocation:
          Log.TraceErr(string.Format(CultureInfo.CurrentCulture, MetaInstaller.Properties.Resources.DeprecatedCLParameter, VdaCommandArguments.WemAgentCacheLocation));
          break;

        case VdaCommandArguments.WemAddFirewallRules:
          Log.TraceErr(string.Format(CultureInfo.CurrentCulture, MetaInstaller.Properties.Resources.DeprecatedCLParameter, VdaCommandArguments.WemAddFirewallRules));
          break;

        case VdaCommandArguments.WemCloudConnectors:
          Log.TraceErr(string.Format(CultureInfo.CurrentCulture, MetaInstaller.Properties.Resources.DeprecatedCLParameter, VdaCommandArguments.WemCloudConnectors));
          break;

        case VdaCommandArguments.RendezvousProxyConfig:
          InstallationEnvironment.UserPrefs.RendezvousProxyConfig = CoreUtilities.ParseString(GetNextArgumentAsString(),
                                                        ParseAction.NoProcessing, " ");
          MissingParamTest(VdaCommandArguments.RendezvousProxyConfig, InstallationEnvironment.UserPrefs.RendezvousProxyConfig);

          // Giving a proxy configuration also adds the Rendezvous component to the include list.
          InstallationEnvironment.UserPrefs.IncludeAdditionalComponentsList.Add(MetaInstaller.Properties.NonLocalizedResources.ComponentRendezvousV2);
          break;

        default:
          // Any switch not listed above ends parsing with an unrecognised-argument error that
          // quotes the switch text.
          throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, MetaInstaller.Properties.Resources.CmdLineUnrecognisedArgument, argSwitch),
                                            "CmdLineUnknownArgument");
      }
    }

    protected override string GetCommandLineHelp(String prefix, String groups)
    {
      // Both parameters are ignored; the same fixed VDA help text is returned every time.
      return Vda.Properties.Resources.HelpText;
    }
  }
}
