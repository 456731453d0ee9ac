using System.Windows.Controls;
using EventMonitorConfigTool.Utils;
using EventMonitorConfigTool.ViewModels;

namespace EventMonitorConfigTool.Views
{
    /// <summary>
    /// Interaction logic for SubscriptionsView.xaml
    /// </summary>
    internal partial class SubscriptionsView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SubscriptionsView"/> class.
        /// </summary>
        public SubscriptionsView()
        {
            // The view model is assigned before the XAML loads, so bindings resolve against it
            // from the start.
            DataContext = ViewModelLocator.Resolve<SubscriptionsViewModel>();

            InitializeComponent();
        }
    }
}
