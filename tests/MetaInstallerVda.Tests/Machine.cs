/*
 * Serves as the base of every test class, giving each test a clean machine in Mono's registry. The
 * constructor clears the registry trees and plugin folder that tests write and sets a client
 * Enterprise edition, and xUnit's call to Dispose after each test clears them again. The registry,
 * Console.Out and the static UserPrefs are shared by the whole process, so the assembly attribute
 * turns off parallel test runs. Run calls the real Main and keeps the console text in Output.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Obrotro.MetaInstaller.OS;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.MetaInstaller.Tests
{
  /// <summary>
  /// A Windows machine in Mono's registry (MONO_REGISTRY_PATH), on which the program runs as a user starts it.
  /// </summary>
  public abstract class Machine : IDisposable
  {
    /// <summary>
    /// The trailing backslash lets tests append a package name directly.
    /// </summary>
    protected const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    protected const string Product = @"SOFTWARE\Obrotro\Obrotro Virtual Desktop Agent";
    protected static readonly string Plugins = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");

    protected Machine()
    {
      // Clearing first removes anything left by a test that stopped before its Dispose ran.
      Dispose();
      Edition("Client", "Enterprise");
    }

    protected string Output { get; private set; }

    public void Dispose()
    {
      // Passing false makes DeleteSubKeyTree skip missing keys instead of throwing. Deleting
      // Windows NT and HARDWARE\DESCRIPTION drops the edition and the BIOS values.
      foreach (string key in new[] { @"SOFTWARE\Obrotro", Uninstall, @"SOFTWARE\Microsoft\Windows NT", @"HARDWARE\DESCRIPTION" })
      {
        Registry.LocalMachine.DeleteSubKeyTree(key, false);
      }
      if (Directory.Exists(Plugins))
      {
        Directory.Delete(Plugins, true);
      }
    }

    protected static void Edition(string installationType, string editionId)
    {
      Set(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType", installationType);
      Set(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID", editionId);
    }

    protected static void Set(string key, string name, object value)
    {
      using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(key))
      {
        regKey.SetValue(name, value);
      }
    }

    protected static string Value(string key, string name)
    {
      // The "as string" cast yields null for missing or non-string values, which tests read as
      // "not installed".
      return RegistryUtilities.GetRegValue(key, name) as string;
    }

    protected static void AddPlugin(string name)
    {
      Directory.CreateDirectory(Plugins);
      // The file can be empty because the WindowsInstaller class reads no package, only its file
      // name.
      File.WriteAllText(Path.Combine(Plugins, name + ".msi"), string.Empty);
    }

    protected int Run(params string[] args)
    {
      // The old writer is restored in finally, so Output is set and the console comes back even
      // when Main throws.
      TextWriter console = Console.Out;
      var output = new StringWriter();
      Console.SetOut(output);
      try
      {
        return Vda.MetaInstallerVda.Main(args);
      }
      finally
      {
        Console.SetOut(console);
        Output = output.ToString();
      }
    }
  }
}
