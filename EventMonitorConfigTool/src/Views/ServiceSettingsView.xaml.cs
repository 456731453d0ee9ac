/*
 * WPF user control for service settings that takes a ServiceSettingsViewModel from
 * ViewModelLocator as its data context, then loads its XAML.
 */
using EventMonitorConfigTool.ViewModels;
using System.Windows.Controls;
using EventMonitorConfigTool.Utils;

namespace EventMonitorConfigTool.Views
{
    /// <summary>
    /// Interaction logic for ServiceSettingsView.xaml
    /// </summary>
    internal partial class ServiceSettingsView : UserControl
    {
        public ServiceSettingsView()
        {
            // Set first, so bindings created by InitializeComponent see the view model at once.
            DataContext = ViewModelLocator.Resolve<ServiceSettingsViewModel>();
            InitializeComponent();
        }
    }
}
