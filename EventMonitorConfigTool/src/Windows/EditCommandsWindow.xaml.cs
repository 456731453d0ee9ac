using Pelco.Phoenix.Common.Dialogs;

namespace EventMonitorConfigTool.Windows
{
    /// <summary>
    /// Interaction logic for EditCommandsWindow.xaml
    /// </summary>
    public partial class EditCommandsWindow : LargeHighVisibilityDialog
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EditCommandsWindow"/> class.
        /// </summary>
        public EditCommandsWindow()
        {
            InitializeComponent();
        }
    }
}
