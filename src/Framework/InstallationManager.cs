/*
 * Runs the installation. InstallationManager reads the installed version from the product key,
 * finds plugin packages and hands out one shared instance per component type. Its Run installs or
 * removes every component of the chosen groups before writing or deleting that key. MsiComponent
 * wraps one Windows Installer package, detects it by its entry under the Uninstall key and passes
 * the install directory as a property. Run reads the mode from InstallationEnvironment, so the
 * mode must be set before Run is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Obrotro.MetaInstaller.DataModels;
using Obrotro.MetaInstaller.OS;
using Obrotro.MetaInstaller.Utilities;

namespace Obrotro.MetaInstaller
{
  public class InstallationManager
  {
    public const string MpsXenAppUpgradeCode = "{5C5B3F43-7B6E-4A51-9E0D-2F4A6C1D8B27}";

    private readonly string productKey;
    private readonly Dictionary<Type, IInstallableComponent> components = new Dictionary<Type, IInstallableComponent>();

    public InstallationManager(ProductName product)
    {
      productKey = @"SOFTWARE\Obrotro\" + product.Name;
      Version installed;
      if (Version.TryParse(RegistryUtilities.GetRegValue(productKey, "Version") as string, out installed))
      {
        ThisVersionInstalled = installed == ThisVersion;
        Upgrading = installed < ThisVersion;
      }

      string pluginFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
      // Each package in Plugins beside the program becomes a component named after its file; the
      // path is already rooted, so the Path.Combine in MsiComponent keeps it as it is.
      PluginComponents = Directory.Exists(pluginFolder)
                         ? Directory.GetFiles(pluginFolder, "*.msi").Select(package => (IInstallableComponent)new MsiComponent(Path.GetFileNameWithoutExtension(package), package)).ToList()
                         : new List<IInstallableComponent>();
    }

    public static Version ThisVersion
    {
      get { return typeof(InstallationManager).Assembly.GetName().Version; }
    }

    public bool ThisVersionInstalled { get; private set; }
    public bool Upgrading { get; private set; }
    public ICollection<IInstallableComponent> PluginComponents { get; private set; }

    public IInstallableComponent GetComponent(Type type)
    {
      IInstallableComponent component;
      // Caches by type, so groups that ask for the same type share one instance, and the Distinct
      // in Run can drop the repeat.
      if (!components.TryGetValue(type, out component))
      {
        component = (IInstallableComponent)Activator.CreateInstance(type);
        components.Add(type, component);
      }
      return component;
    }

    /// <summary>
    /// Whether Windows lists an installed product with this upgrade code and a version in range.
    /// </summary>
    public bool IsInstalled(ProductMsiInfo product)
    {
      using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(MsiComponent.UninstallKey))
      {
        return uninstall != null && uninstall.GetSubKeyNames().Any(name =>
        {
          using (RegistryKey entry = uninstall.OpenSubKey(name))
          {
            Guid upgradeCode;
            Version version;
            // An entry matches only with the same upgrade code and a parsable DisplayVersion from
            // MinVersion to MaxVersion, both ends included.
            return Guid.TryParse(entry.GetValue("UpgradeCode") as string, out upgradeCode) && upgradeCode == product.UpgradeCode &&
                   Version.TryParse(entry.GetValue("DisplayVersion") as string, out version) &&
                   version >= product.MinVersion && version <= product.MaxVersion;
          }
        });
      }
    }

    /// <summary>
    /// Installs the components of the groups, or removes or reinstalls those already installed,
    /// as InstallationEnvironment.InstallationMode says; the product key follows a full success.
    /// </summary>
    public InstallResult Run(IEnumerable<IInstallableComponentGroup> groups)
    {
      InstallMode mode = InstallationEnvironment.InstallationMode;
      bool failed = false;
      // Distinct uses default equality, which these component types leave as reference equality,
      // so an instance reached through two groups runs once.
      foreach (IInstallableComponent component in groups.SelectMany(group => group.Components).Distinct())
      {
        // Uninstall and Reconfigure skip what is not installed, while Install also reinstalls
        // components that are already present.
        if (mode != InstallMode.Install && !component.AlreadyInstalled)
        {
          continue;
        }
        bool done = mode == InstallMode.Uninstall ? component.Uninstall() : component.Install();
        Log.TraceMsg("{0} of {1}: {2}", mode, component.Name, done ? "done" : "failed");
        // A failure does not stop the loop; later components still run.
        failed |= !done;
      }

      // After any failure, the product key is left untouched.
      if (failed)
      {
        return InstallResult.GenericFailure;
      }
      if (mode == InstallMode.Uninstall)
      {
        // False means no error is raised when the key is already gone.
        Registry.LocalMachine.DeleteSubKeyTree(productKey, false);
      }
      else
      {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(productKey))
        {
          key.SetValue("Version", ThisVersion.ToString());
        }
      }
      return InstallResult.Success;
    }
  }

  /// <summary>
  /// A Windows Installer package, installed when Windows lists it under its name.
  /// </summary>
  public class MsiComponent : IInstallableComponent
  {
    public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <param name="package">The package's path, or its file name beside the program.</param>
    public MsiComponent(string name, string package)
    {
      Name = name;
      Package = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, package);
    }

    public string Name { get; private set; }
    public string Package { get; private set; }

    public bool AlreadyInstalled
    {
      get
      {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey + @"\" + Name))
        {
          return key != null;
        }
      }
    }

    public virtual bool Install()
    {
      return Execute(CommandLine);
    }

    public bool Uninstall()
    {
      return Execute("REMOVE=ALL");
    }

    protected virtual string CommandLine
    {
      get { return Property("INSTALLDIR", InstallationEnvironment.UserPrefs.InstallDirectory); }
    }

    protected static string Property(string name, string value)
    {
      // Doubles inner quotes and wraps the value in quotes, so a"b becomes NAME="a""b".
      return name + "=\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private bool Execute(string commandLine)
    {
      uint error = WindowsInstaller.MsiInstallProduct(Package, commandLine);
      Log.TraceMsg("MsiInstallProduct({0}, {1}) returned {2}", Package, commandLine, error);
      // Only a zero return counts as success.
      return error == 0;
    }
  }
}
