/*
 * Builds the two windows in code. On the maintenance page, the buttons write the chosen mode into
 * its ARPPageViewModel and close the page. In the wizard, the check boxes bind to each group's
 * IsSelected, and the Install button runs the installation and closes the window. In both windows,
 * closing without a choice leaves the view model's result null, which Main reports as Cancelled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Obrotro.MetaInstaller.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Common.Views
{
  /// <summary>
  /// The maintenance page, shown when this version is installed; its DataContext is an ARPPageViewModel.
  /// </summary>
  public class ARPPageView : Window
  {
    public ARPPageView()
    {
      Title = MetaInstaller.Properties.Resources.ArpPageTitle;
      SizeToContent = SizeToContent.WidthAndHeight;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      Button reconfigure = ChoiceButton(MetaInstaller.Properties.Resources.ArpReconfigure, InstallMode.Reconfigure);
      // Enabled only while the view model's VdaSetup is true.
      reconfigure.SetBinding(IsEnabledProperty, "VdaSetup");
      var page = new StackPanel { Margin = new Thickness(12) };
      page.Children.Add(ChoiceButton(MetaInstaller.Properties.Resources.ArpRemove, InstallMode.Uninstall));
      page.Children.Add(reconfigure);
      page.Children.Add(ChoiceButton(MetaInstaller.Properties.Resources.ArpAddComponents, InstallMode.Install));
      // IsCancel lets Escape close the page; no mode is set, so Result stays null.
      page.Children.Add(new Button { Content = MetaInstaller.Properties.Resources.Cancel, IsCancel = true, Margin = new Thickness(4) });
      Content = page;
    }

    private Button ChoiceButton(string text, InstallMode mode)
    {
      var button = new Button { Content = text, Margin = new Thickness(4), MinWidth = 240 };
      button.Click += (sender, e) =>
      {
        ((ARPPageViewModel)DataContext).Result = mode;
        Close();
      };
      return button;
    }
  }
}

namespace Obrotro.MetaInstaller.WizardFramework
{
  /// <summary>
  /// The wizard: a check box for each component group, what they still install, and Install.
  /// </summary>
  public class MainWindow : Window
  {
    public MainWindow(MainWindowViewModel viewModel)
    {
      Title = viewModel.Title;
      SizeToContent = SizeToContent.WidthAndHeight;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      var page = new StackPanel { Margin = new Thickness(12), MinWidth = 320 };
      foreach (ComponentGroupViewModel group in viewModel.DataModel.ComponentGroups)
      {
        var box = new CheckBox { Content = group.Group.Name, DataContext = group, Margin = new Thickness(4) };
        // IsChecked binds two-way by default, so each click goes through the IsSelected setter and
        // refreshes the list below.
        box.SetBinding(ToggleButton.IsCheckedProperty, "IsSelected");
        page.Children.Add(box);
      }
      page.Children.Add(new Label { Content = MetaInstaller.Properties.Resources.WizardPrerequisites });
      // The source is an ObservableCollection, so the list follows each rebuild.
      page.Children.Add(new ListBox { ItemsSource = viewModel.DataModel.Prerequisites, MinHeight = 80 });
      var install = new Button { Content = MetaInstaller.Properties.Resources.WizardInstall, IsDefault = true, Margin = new Thickness(4) };
      install.Click += (sender, e) =>
      {
        // Runs the whole installation in the click handler, on the UI thread, before the window
        // closes.
        viewModel.Install();
        Close();
      };
      page.Children.Add(install);
      Content = page;
    }
  }
}
