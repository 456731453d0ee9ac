using System.Windows.Controls;
using EventMonitorConfigTool.Utils;
using EventMonitorConfigTool.ViewModels;

namespace EventMonitorConfigTool.Views
{
    /// <summary>
    /// Interaction logic for StatusBarView.xaml
    /// </summary>
    internal partial class StatusBarView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StatusBarView"/> class.
        /// </summary>
        public StatusBarView()
        {
            // Resolving first lets bindings in the XAML attach to the view model as soon as they
            // are created.
            DataContext = ViewModelLocator.Resolve<StatusBarViewModel>();

            InitializeComponent();
        }
    }
}
