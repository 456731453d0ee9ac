using EventMonitorConfigTool.ViewModels;
using System.Windows;

namespace EventMonitorConfigTool.Windows
{
	/// <summary>
	/// Interaction logic for AddOrEditAlarmDeviceWindow.xaml
	/// </summary>
	public partial class AddOrEditAlarmDeviceWindow : Window
	{
		public AddOrEditAlarmDeviceWindow()
		{
			InitializeComponent();
		}
	}
}
