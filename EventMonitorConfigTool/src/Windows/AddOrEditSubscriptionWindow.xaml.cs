using Pelco.Phoenix.Common.Dialogs;

namespace EventMonitorConfigTool.Windows
{
    /// <summary>
    /// Interaction logic for AddOrEditSubscriptionWindow.xaml
    /// </summary>
    public partial class AddOrEditSubscriptionWindow : LargeHighVisibilityDialog
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AddOrEditSubscriptionWindow"/> class.
        /// </summary>
        public AddOrEditSubscriptionWindow()
        {
            InitializeComponent();
        }
    }
}
