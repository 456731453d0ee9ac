/*
 * WPF user control that resolves a CustomSituationsViewModel from ViewModelLocator as its data
 * context, then loads its XAML.
 */
using EventMonitorConfigTool.Utils;
using EventMonitorConfigTool.ViewModels;
using System.Windows.Controls;

namespace EventMonitorConfigTool.Views
{
    /// <summary>
    /// Interaction logic for CustomSituationsView.xaml
    /// </summary>
    internal partial class CustomSituationsView : UserControl
    {
        public CustomSituationsView()
        {
            // Assigned before InitializeComponent, so bindings built from the XAML find this view
            // model.
            DataContext = ViewModelLocator.Resolve<CustomSituationsViewModel>();
            InitializeComponent();
        }
    }
}
