/*
 * The agent's package components and the VDA groups. IcaManagement extends MsiComponent by passing
 * the agent's settings as properties and recording the environment mode after a successful
 * install. Its two subclasses fix the package name and expose where an earlier install put it.
 * Each VDA group pairs one of them, shared through the manager's cache, with a package for each
 * extra name from the command line, and the plugin group offers the packages the manager found.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using Obrotro.MetaInstaller.DataModels;
using Obrotro.MetaInstaller.OS;
using Obrotro.MetaInstaller.Vda.Components;

namespace Obrotro.MetaInstaller.Vda.Enums
{
  /// <summary>
  /// Kept in the registry as a DWORD.
  /// </summary>
  public enum VdaEnvironment
  {
    /// <summary>
    /// Stored by position: MasterMCSImage is 0 and RemoteWebSocket is 3.
    /// </summary>
    MasterMCSImage,
    MasterPVSImage,
    RemotePc,
    RemoteWebSocket
  }
}

namespace Obrotro.MetaInstaller.Vda.Components
{
  /// <summary>
  /// The agent's own package, which takes the VDA settings as properties named like their switches.
  /// </summary>
  public abstract class IcaManagement : MsiComponent
  {
    protected IcaManagement(string name)
      : base(name, name + ".msi")
    {
    }

    public override bool Install()
    {
      // When the package fails, nothing is written to the registry.
      if (!base.Install())
      {
        return false;
      }
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Obrotro\MetaInstall"))
      {
        key.SetValue("VdaEnvironment", (int)InstallationEnvironment.UserPrefs.VdaEnvironmentMode, RegistryValueKind.DWord);
      }
      return true;
    }

    protected override string CommandLine
    {
      get
      {
        UserPrefs prefs = InstallationEnvironment.UserPrefs;
        var settings = new Dictionary<string, string>
        {
          { "CONTROLLERS", prefs.ControllerNames },
          { "SITE_GUID", prefs.FarmGuid },
          { "PORTNUMBER", prefs.WcfPort.HasValue ? prefs.WcfPort.Value.ToString(CultureInfo.InvariantCulture) : null },
          { "PROXYCONFIG", prefs.RendezvousProxyConfig },
          { "ENABLE_HDX_PORTS", Flag(prefs.ChangeFirewall) },
          { "ENABLE_REAL_TIME_TRANSPORT", Flag(prefs.ConfigureUdpPorts) },
          { "ENABLE_HDX_UDP_PORTS", Flag(prefs.ConfigureHdxUdpPorts) },
          { "ENABLE_HDX_TLS_DTLS", Flag(prefs.ConfigureHdxTlsDtlsPorts) },
          { "ENABLE_SS_PORTS", Flag(prefs.ConfigureScreenSharingPorts) },
          { "ENABLE_REMOTE_ASSISTANCE", Flag(prefs.ConfigureRemoteAssistance) },
          { "SERVERVDI", Flag(prefs.IsServerVdi) },
          { "SKIPDISABLEWINDOWSUPDATESERVICE", Flag(prefs.SkipDisableWindowsUpdateService) }
        };
        // Only non-empty values are added, so false flags and a null port drop out. With
        // ChangeFirewall set, WcfPort 80 and nothing else, the line gains PORTNUMBER="80" and
        // ENABLE_HDX_PORTS="1" after INSTALLDIR.
        return base.CommandLine + string.Concat(settings.Where(setting => !string.IsNullOrEmpty(setting.Value))
                                                        .Select(setting => " " + Property(setting.Key, setting.Value)));
      }
    }

    protected static string InstallLocationOf(string name)
    {
      // Null when the package has no Uninstall entry or no InstallLocation value.
      return RegistryUtilities.GetRegValue(UninstallKey + @"\" + name, "InstallLocation") as string;
    }

    private static string Flag(bool value)
    {
      // Returns null rather than "0", so a cleared switch leaves its property unset.
      return value ? "1" : null;
    }
  }

  public class IcaManagementTS : IcaManagement
  {
    public IcaManagementTS()
      : base("IcaManagementTS")
    {
    }

    public static string OldInstallLocation
    {
      get { return InstallLocationOf("IcaManagementTS"); }
    }
  }

  public class IcaManagementWS : IcaManagement
  {
    public IcaManagementWS()
      : base("IcaManagementWS")
    {
    }

    public static string OldInstallLocation
    {
      get { return InstallLocationOf("IcaManagementWS"); }
    }
  }
}

namespace Obrotro.MetaInstaller.Vda.ComponentGroups
{
  /// <summary>
  /// ICA management for the OS, and each component of /INCLUDEADDITIONAL.
  /// </summary>
  public abstract class VdaComponentGroup : IInstallableComponentGroup
  {
    private readonly IInstallableComponent icaManagement;

    protected VdaComponentGroup(IInstallableComponent icaManagement)
    {
      this.icaManagement = icaManagement;
    }

    public string Name
    {
      // Both VDA groups share this name.
      get { return "VDA"; }
    }

    public ICollection<IInstallableComponent> Components
    {
      get
      {
        // Built anew on each read. The agent component is the shared instance, while each extra
        // name becomes a new package object for name.msi beside the program.
        var components = new List<IInstallableComponent> { icaManagement };
        // Distinct compares names case-sensitively, so the same name in another case is kept
        // twice.
        components.AddRange(InstallationEnvironment.UserPrefs.IncludeAdditionalComponentsList.Distinct()
                                                   .Select(name => new MsiComponent(name, name + ".msi")));
        return components;
      }
    }
  }

  public class XdsComponentGroup : VdaComponentGroup
  {
    public XdsComponentGroup(InstallationManager manager)
      : base(manager.GetComponent(typeof(IcaManagementWS)))
    {
    }
  }

  public class RdsComponentGroup : VdaComponentGroup
  {
    public RdsComponentGroup(InstallationManager manager)
      : base(manager.GetComponent(typeof(IcaManagementTS)))
    {
    }
  }

  public class PluginComponentGroup : IInstallableComponentGroup
  {
    private readonly InstallationManager manager;

    public PluginComponentGroup(InstallationManager manager)
    {
      this.manager = manager;
    }

    public string Name
    {
      get { return "PLUGINS"; }
    }

    public ICollection<IInstallableComponent> Components
    {
      // The list found in Plugins when the manager was built.
      get { return manager.PluginComponents; }
    }
  }
}
