using Pelco.Phoenix.Common.Dialogs;

namespace EventMonitorConfigTool.Windows
{
    /// <summary>
    /// Interaction logic for AddOrEditAlarmWindow.xaml
    /// </summary>
    public partial class AddOrEditAlarmWindow : LargeHighVisibilityDialog
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AddOrEditAlarmWindow"/> class.
        /// </summary>
        public AddOrEditAlarmWindow()
        {
            InitializeComponent();
        }
    }
}
