/*
 * Process-wide state of one setup run. MetaInstallerApplication sets the mode, preferences,
 * manager, container and groups at the start of Main, and components, groups and view models read
 * them later. UserPrefs collects the switches: IcaManagement turns them into package properties,
 * and VdaComponentGroup turns the extra names into extra packages.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.DataModels;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Vda.Enums;
using Unity;

namespace Obrotro.MetaInstaller
{
  public static class InstallationEnvironment
  {
    public static InstallMode InstallationMode { get; set; }
    public static UserPrefs UserPrefs { get; set; }
    public static InstallationManager Manager { get; set; }
    public static IUnityContainer Container { get; set; }
    public static ICollection<IInstallableComponentGroup> AvailableInstallationGroups { get; set; }

    /// <summary>
    /// Reads through Manager, so it is valid only once Main has created the manager.
    /// </summary>
    public static bool ThisVersionInstalled
    {
      get { return Manager.ThisVersionInstalled; }
    }

    public static bool Upgrading
    {
      get { return Manager.Upgrading; }
    }
  }

  /// <summary>
  /// The choices of this run, mostly from the command line.
  /// </summary>
  public class UserPrefs
  {
    public UserPrefs()
    {
      // Left empty, it means every available group, both in a quiet run and in the wizard.
      PreselectedComponents = new Collection<IInstallableComponentGroup>();
      IncludeAdditionalComponentsList = new Collection<string>();
      // Holds the two untranslated names from NonLocalizedResources, so the list reads the same in
      // every UI language.
      ValidIncludeAdditionalComponentsList = new Collection<string>
      {
        NonLocalizedResources.ComponentCtxBackup,
        NonLocalizedResources.ComponentRendezvousV2
      };
    }

    public bool Quiet { get; set; }
    public string CommandLineHelp { get; set; }
    public bool NoSplashScreen { get; set; }
    public bool InstallationResuming { get; set; }
    /// <summary>
    /// Main fills it before parsing, from SearchOldInstallLocations or else a folder under Program
    /// Files; MsiComponent passes it as INSTALLDIR.
    /// </summary>
    public string InstallDirectory { get; set; }
    public Collection<IInstallableComponentGroup> PreselectedComponents { get; private set; }
    public Collection<string> IncludeAdditionalComponentsList { get; private set; }
    public Collection<string> ValidIncludeAdditionalComponentsList { get; private set; }

    public string ControllerNames { get; set; }
    public string FarmGuid { get; set; }
    /// <summary>
    /// Null leaves PORTNUMBER off the agent's command line.
    /// </summary>
    public int? WcfPort { get; set; }
    public string RendezvousProxyConfig { get; set; }
    /// <summary>
    /// This flag and the ones below map to agent package properties; false leaves the property out
    /// rather than passing 0.
    /// </summary>
    public bool ChangeFirewall { get; set; }
    public bool ConfigureUdpPorts { get; set; }
    public bool ConfigureHdxUdpPorts { get; set; }
    public bool ConfigureHdxTlsDtlsPorts { get; set; }
    public bool ConfigureScreenSharingPorts { get; set; }
    public bool ConfigureRemoteAssistance { get; set; }
    public bool IsServerVdi { get; set; }
    public bool SkipDisableWindowsUpdateService { get; set; }
    public bool SkipHdxDriverCheck { get; set; }
    public bool RemoveAppDiskAck { get; set; }
    public bool RemovePvdAck { get; set; }
    public bool EnableRestore { get; set; }
    public bool EnableRestoreCleanup { get; set; }

    public bool MasterImage { get; set; }
    /// <summary>
    /// Stored as a DWORD once the agent package has installed.
    /// </summary>
    public VdaEnvironment VdaEnvironmentMode { get; set; }
    public bool IsVirtualMachine { get; set; }
    public bool IsVMWareVirtualMachine { get; set; }
    public bool UserOverridenVirtualMachine { get; set; }
    public bool UserOverridenPhysicalMachine { get; set; }
    public bool UserOverridenMediaFeature { get; set; }
  }
}
