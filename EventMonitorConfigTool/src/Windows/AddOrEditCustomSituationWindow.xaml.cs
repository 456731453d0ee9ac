using Pelco.Phoenix.Common.Dialogs;

namespace EventMonitorConfigTool.Windows
{
    /// <summary>
    /// Interaction logic for AddOrEditCustomSituationWindow.xaml
    /// </summary>
    public partial class AddOrEditCustomSituationWindow : LargeHighVisibilityDialog
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AddOrEditCustomSituationWindow"/> class.
        /// </summary>
        public AddOrEditCustomSituationWindow()
        {
            InitializeComponent();
        }
    }
}
