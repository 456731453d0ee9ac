using System.Windows.Controls;
using EventMonitorConfigTool.Utils;
using EventMonitorConfigTool.ViewModels;

namespace EventMonitorConfigTool.Views
{
    /// <summary>
    /// Interaction logic for AlarmConfigurationView.xaml
    /// </summary>
    internal partial class AlarmConfigurationView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmConfigurationView"/> class.
        /// </summary>
        public AlarmConfigurationView()
        {
            // The data context is set before InitializeComponent, so bindings created during XAML
            // loading already see the resolved view model.
            DataContext = ViewModelLocator.Resolve<AlarmConfigurationViewModel>();

            InitializeComponent();
        }
    }
}
