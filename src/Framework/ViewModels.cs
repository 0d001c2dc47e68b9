/*
 * View models of the wizard and the maintenance page. Each ComponentGroupViewModel shares one
 * VdaDataModel, and changing its selection rebuilds the list of components still to install.
 * MainWindowViewModel sets the starting selection. On Install, it passes the selected groups to
 * the manager resolved from the container and keeps the result for the exit code.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Obrotro.MetaInstaller.DataModels;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Unity;

namespace Obrotro.MetaInstaller.UI.DataModels
{
  public class VdaDataModel
  {
    public VdaDataModel()
    {
      ComponentGroups = new ObservableCollection<ComponentGroupViewModel>();
      Prerequisites = new ObservableCollection<string>();
    }

    public ObservableCollection<ComponentGroupViewModel> ComponentGroups { get; private set; }

    /// <summary>
    /// The components that the selected groups still have to install.
    /// </summary>
    public ObservableCollection<string> Prerequisites { get; private set; }

    public void UpdatePrerequisiteList()
    {
      // Rebuilt from scratch on every change. AlreadyInstalled reads the registry again each time,
      // and Distinct lists a component shared by two selected groups once.
      Prerequisites.Clear();
      foreach (IInstallableComponent component in ComponentGroups.Where(group => group.IsSelected)
                                                                 .SelectMany(group => group.Group.Components)
                                                                 .Where(component => !component.AlreadyInstalled).Distinct())
      {
        Prerequisites.Add(component.Name);
      }
    }
  }
}

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
  public class ComponentGroupViewModel
  {
    private readonly VdaDataModel dataModel;
    private bool isSelected = true;

    public ComponentGroupViewModel(IInstallableComponentGroup group, VdaDataModel dataModel)
    {
      Group = group;
      this.dataModel = dataModel;
    }

    public IInstallableComponentGroup Group { get; private set; }

    public bool IsSelected
    {
      get { return isSelected; }
      set
      {
        isSelected = value;
        // Refreshes the shared list even when the value did not change.
        dataModel.UpdatePrerequisiteList();
      }
    }
  }

  public class ARPPageViewModel
  {
    /// <summary>
    /// Whether the product can be reconfigured.
    /// </summary>
    public bool VdaSetup { get; set; }

    /// <summary>
    /// The user's choice; null when the page was closed.
    /// </summary>
    public InstallMode? Result { get; set; }
  }
}

namespace Obrotro.MetaInstaller.WizardFramework
{
  public class MainWindowViewModel
  {
    private readonly IUnityContainer container;

    /// <param name="preselectedGroups">The groups selected at first; null for those of the command line,
    /// and where there are none, all.</param>
    public MainWindowViewModel(IUnityContainer container, VdaDataModel dataModel, ICollection<IInstallableComponentGroup> preselectedGroups, string title)
    {
      this.container = container;
      DataModel = dataModel;
      Title = title;
      ICollection<IInstallableComponentGroup> preselected = preselectedGroups ?? InstallationEnvironment.UserPrefs.PreselectedComponents;
      foreach (ComponentGroupViewModel group in dataModel.ComponentGroups)
      {
        // An empty preselection selects every group. Each assignment refreshes the prerequisite
        // list, so the list matches the selection when the constructor returns.
        group.IsSelected = preselected.Count == 0 || preselected.Contains(group.Group);
      }
    }

    public string Title { get; private set; }
    public VdaDataModel DataModel { get; private set; }

    /// <summary>
    /// The manager's result; null until Install has run.
    /// </summary>
    public InstallResult? Result { get; private set; }

    public void Install()
    {
      // The mode comes from InstallationEnvironment, so Reconfigure or Uninstall chosen on the
      // maintenance page applies here as well.
      Result = container.Resolve<InstallationManager>().Run(DataModel.ComponentGroups.Where(group => group.IsSelected).Select(group => group.Group));
    }
  }
}

namespace Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels
{
  public class VdaMainWindowViewModel : WizardFramework.MainWindowViewModel
  {
    public VdaMainWindowViewModel(IUnityContainer container, VdaDataModel dataModel, ICollection<IInstallableComponentGroup> preselectedGroups, string title)
      : base(container, dataModel, preselectedGroups, title)
    {
    }
  }
}
