using Pelco.Phoenix.Common.Dialogs;

namespace EventMonitorConfigTool.Windows
{
    /// <summary>
    /// Interaction logic for AddOrEditPropertyWindow.xaml
    /// </summary>
    public partial class AddOrEditPropertyWindow : LargeHighVisibilityDialog
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AddOrEditPropertyWindow"/> class.
        /// </summary>
        public AddOrEditPropertyWindow()
        {
            InitializeComponent();
        }
    }
}
