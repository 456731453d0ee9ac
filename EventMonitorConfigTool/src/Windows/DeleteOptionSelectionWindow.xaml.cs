using Pelco.Phoenix.Common.Dialogs;

namespace EventMonitorConfigTool.Windows
{
    /// <summary>
    /// Interaction logic for DeleteOptionSelectionWindow.xaml
    /// </summary>
    public partial class DeleteOptionSelectionWindow : LargeHighVisibilityDialog
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeleteOptionSelectionWindow"/> class.
        /// </summary>
        public DeleteOptionSelectionWindow()
        {
            InitializeComponent();
        }
    }
}
