/*
 * Drives one setup run from arguments to exit code. Main builds the manager and groups, then
 * parses the switches in two passes around the splash screen and the maintenance page. It runs the
 * product's checks, then either installs directly in a quiet run or hands over to the wizard. Any
 * exception ends in one catch that logs it, shows its message on the console or in a message box,
 * and returns the session result or GenericFailure.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Obrotro.MetaInstaller.Analytics.Session;
using Obrotro.MetaInstaller.DataModels;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Utilities;
using Obrotro.MetaInstaller.WizardFramework;
using Unity;

namespace Obrotro.MetaInstaller.UI
{
  /// <summary>
  /// The setup program's run, from the command line to the installed components. A product
  /// derives from it and supplies its groups, switches and checks.
  /// </summary>
  /// <remarks>
  /// WPF types are named only in the methods that UI runs reach, so that a /QUIET run works where
  /// WPF cannot load; the splash screen is kept as an object for the same reason.
  /// </remarks>
  public abstract class MetaInstallerApplication
  {
    private object splashScreen;

    protected MetaInstallerApplication(string[] args)
    {
      InstallationEnvironment.InstallationMode = InstallMode.Install;
      InstallationEnvironment.UserPrefs = new UserPrefs();
      // Clears a result left by an earlier run in the same process, since the catch in Main falls
      // back on it.
      Controller.Result = null;
    }

    protected abstract ProductName RegKeyProductName { get; }
    protected abstract Collection<string> DefaultInstallationComponentGroups { get; }
    protected abstract string CheckSpecifiedComponents { get; }

    public abstract void SetLanguage();
    public abstract InstallMode? ShowArpPage();
    public abstract MainWindowViewModel CreateWizardViewModel();
    protected abstract string SearchOldInstallLocations();
    protected abstract void PreParseArguments(string[] args);
    protected abstract void ParseArguments(string[] args);
    protected abstract InstallResult PerformStartupChecks();
    protected abstract Collection<ProductMsiInfo> CreateIncompatibleProductsList();

    protected string ShortApplicationNameWithVersion
    {
      get { return RegKeyProductName.Name + " " + InstallationManager.ThisVersion; }
    }

    /// <returns>The exit code, an InstallResult.</returns>
    public int Main(string[] args)
    {
      try
      {
        Resources.Culture = CultureInfo.CurrentUICulture;
        SetLanguage();
        Log.TraceMsg("{0} started: {1}", ShortApplicationNameWithVersion, string.Join(" ", args));

        InstallationEnvironment.Manager = new InstallationManager(RegKeyProductName);
        // The instance is registered so that MainWindowViewModel.Install resolves this same
        // manager and its component cache.
        InstallationEnvironment.Container = new UnityContainer().RegisterInstance(InstallationEnvironment.Manager);
        // Each name is a type name, loaded with throwOnError set and built with the manager as its
        // constructor argument; an unknown name throws and ends as GenericFailure.
        InstallationEnvironment.AvailableInstallationGroups = DefaultInstallationComponentGroups
          .Select(group => (IInstallableComponentGroup)Activator.CreateInstance(Type.GetType(group, true), InstallationEnvironment.Manager))
          .ToList();
        InstallationEnvironment.UserPrefs.InstallDirectory = SearchOldInstallLocations() ??
          Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Obrotro");

        // Runs before NoSplashScreen is computed, so a Quiet set here suppresses the splash
        // screen.
        PreParseArguments(args);
        // The maintenance page appears only when this exact version is installed and no argument
        // was given.
        bool showArpPage = InstallationEnvironment.ThisVersionInstalled && args.Length == 0;
        InstallationEnvironment.UserPrefs.NoSplashScreen = InstallationEnvironment.UserPrefs.Quiet || showArpPage;
        if (!InstallationEnvironment.UserPrefs.NoSplashScreen)
        {
          ShowSplashScreen();
        }
        if (showArpPage)
        {
          InstallMode? mode = ShowArpPage();
          if (mode == null)
          {
            // Closing the page without a choice exits as Cancelled.
            return (int)InstallResult.Cancelled;
          }
          InstallationEnvironment.InstallationMode = mode.Value;
        }

        // The second parse runs after the page's choice has set the mode.
        ParseArguments(args);
        if (InstallationEnvironment.UserPrefs.CommandLineHelp != null)
        {
          ShowMessage(InstallationEnvironment.UserPrefs.CommandLineHelp);
          // Help ends the run as Success, without checks or installation.
          return (int)InstallResult.Success;
        }

        InstallResult result = PerformStartupChecks();
        if (result != InstallResult.Success)
        {
          return (int)result;
        }
        // Any installed product from the incompatible list stops the run.
        if (CreateIncompatibleProductsList().Any(InstallationEnvironment.Manager.IsInstalled))
        {
          throw new MetaInstallerException(Resources.IncompatibleProductInstalled, "IncompatibleProduct");
        }
        string problem = CheckSpecifiedComponents;
        if (problem != null)
        {
          throw new MetaInstallerException(problem, "ComponentSelection");
        }

        if (!InstallationEnvironment.UserPrefs.Quiet)
        {
          return RunWizard();
        }
        // An empty preselection installs every available group.
        ICollection<IInstallableComponentGroup> groups = InstallationEnvironment.UserPrefs.PreselectedComponents.Count > 0
                                                         ? InstallationEnvironment.UserPrefs.PreselectedComponents
                                                         : InstallationEnvironment.AvailableInstallationGroups;
        return (int)InstallationEnvironment.Manager.Run(groups);
      }
      catch (Exception e)
      {
        var problem = e as MetaInstallerException;
        Log.TraceErr((problem != null ? problem.ProblemId + ": " : string.Empty) + e);
        ShowMessage(e.Message);
        // The exit code is the result recorded through Controller during the run when there is
        // one, and GenericFailure otherwise.
        return (int)(Controller.Result ?? InstallResult.GenericFailure);
      }
    }

    protected void ShowSplashScreen()
    {
      var splash = new Window
      {
        Content = ShortApplicationNameWithVersion,
        Padding = new Thickness(40),
        SizeToContent = SizeToContent.WidthAndHeight,
        WindowStartupLocation = WindowStartupLocation.CenterScreen,
        WindowStyle = WindowStyle.None
      };
      splash.Show();
      splashScreen = splash;
    }

    protected void HideSplashScreen()
    {
      var splash = splashScreen as Window;
      if (splash != null)
      {
        splash.Close();
      }
      splashScreen = null;
    }

    private void ShowMessage(string message)
    {
      if (InstallationEnvironment.UserPrefs.Quiet)
      {
        Console.WriteLine(message);
      }
      else
      {
        ShowMessageBox(message);
      }
    }

    private void ShowMessageBox(string message)
    {
      HideSplashScreen();
      MessageBox.Show(message, ShortApplicationNameWithVersion);
    }

    private int RunWizard()
    {
      // The splash stays up while the product builds its view model and closes just before the
      // wizard opens.
      MainWindowViewModel viewModel = CreateWizardViewModel();
      HideSplashScreen();
      new MainWindow(viewModel).ShowDialog();
      // A wizard closed before Install leaves Result null, which exits as Cancelled.
      return (int)(viewModel.Result ?? InstallResult.Cancelled);
    }
  }
}
