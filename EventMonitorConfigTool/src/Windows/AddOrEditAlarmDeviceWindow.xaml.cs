using System.Windows;
using Pelco.Phoenix.Common.Dialogs;
using Pelco.Phoenix.Common.Extensions;

namespace EventMonitorConfigTool.Windows
{
    /// <summary>
    /// Interaction logic for AddOrEditAlarmDeviceWindow.xaml
    /// </summary>
    public partial class AddOrEditAlarmDeviceWindow : LargeHighVisibilityDialog
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AddOrEditAlarmDeviceWindow"/> class.
        /// </summary>
        public AddOrEditAlarmDeviceWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handle the <see cref="Window.SizeChanged" /> event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="SizeChangedEventArgs"/> instance containing the event data.</param>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Size changes can fire before the window is loaded, when the owner and actual sizes
            // may not yet be usable for positioning.
            if (IsLoaded)
            {
                if (Owner != null)
                {
                    // Centres on the owner, e.g. an owner 800 high at top 100 and a dialog 400
                    // high gives top 100 + (800 - 400) / 2 = 300.
                    var top = Owner.GetActualTop() + (Owner.ActualHeight - ActualHeight) / 2;
                    var left = Owner.GetActualLeft() + (Owner.ActualWidth - ActualWidth) / 2;

                    // A dialog larger than its owner yields a negative offset, so it is clamped to
                    // keep the top-left corner on screen.
                    Top = top < 0 ? 0 : top;
                    Left = left < 0 ? 0 : left;
                }
                else
                {
                    // Without an owner the dialog is centred on the screen instead.
                    this.CenterWindowOnScreen();
                }
            }
        }
    }
}
