using Pelco.Phoenix.Common.Dialogs;

namespace EventMonitorConfigTool.Windows
{
    /// <summary>
    /// Interaction logic for EditAlarmSituationTypeWindow.xaml
    /// </summary>
    public partial class EditAlarmSituationTypeWindow : LargeHighVisibilityDialog
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EditAlarmSituationTypeWindow"/> class.
        /// </summary>
        public EditAlarmSituationTypeWindow()
        {
            InitializeComponent();
        }
    }
}
