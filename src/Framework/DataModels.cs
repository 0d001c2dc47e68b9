/*
 * Shared types of the setup program: the run's mode and result, the product's registry name, an
 * MSI version range, and the contracts that InstallationManager.Run drives. Components are grouped
 * for selection, and each one is installed or removed on its own.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.MetaInstaller.DataModels
{
  public enum InstallMode
  {
    /// <summary>
    /// Installs every listed component, including those already installed.
    /// </summary>
    Install,
    /// <summary>
    /// Like Reconfigure, this mode acts only on components already installed; after a full success,
    /// Run deletes the product key.
    /// </summary>
    Uninstall,
    Reconfigure
  }

  /// <summary>
  /// The values are the program's exit codes.
  /// </summary>
  public enum InstallResult
  {
    Success = 0,
    Cancelled = 1,
    GenericFailure = 2,
    UnsupportedComponent = 3
  }

  public class ProductMsiInfo
  {
    public Guid UpgradeCode { get; set; }
    public Version MinVersion { get; set; }
    public Version MaxVersion { get; set; }
  }

  public static class MsiVersion
  {
    public static readonly Version Min = new Version(0, 0, 0);
    /// <summary>
    /// Windows Installer caps major and minor at 255 and build at 65535, so Min to Max covers every
    /// package version.
    /// </summary>
    public static readonly Version Max = new Version(255, 255, 65535);
  }

  public class ProductName
  {
    public static readonly ProductName Vda = new ProductName("Obrotro Virtual Desktop Agent", "VdaSetup");

    private ProductName(string name, string metaInstallerInstallationDirectory)
    {
      Name = name;
      MetaInstallerInstallationDirectory = metaInstallerInstallationDirectory;
    }

    /// <summary>
    /// The product's key under SOFTWARE\Obrotro.
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// The folder below the install directory that holds the setup program.
    /// </summary>
    public string MetaInstallerInstallationDirectory { get; private set; }
  }

  public interface IInstallableComponent
  {
    string Name { get; }
    bool AlreadyInstalled { get; }
    bool Install();
    bool Uninstall();
  }

  public interface IInstallableComponentGroup
  {
    string Name { get; }
    ICollection<IInstallableComponent> Components { get; }
  }
}
