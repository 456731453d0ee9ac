using Pelco.Phoenix.Common.Dialogs;

namespace EventMonitorConfigTool.Windows
{
    /// <summary>
    /// Interaction logic for EditTimeFilterWindow.xaml
    /// </summary>
    public partial class EditTimeFilterWindow : LargeHighVisibilityDialog
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EditTimeFilterWindow"/> class.
        /// </summary>
        public EditTimeFilterWindow()
        {
            InitializeComponent();
        }
    }
}
