/*
 * Wraps one AlarmDeviceModel as a row in the alarm device list, with read-only passthroughs to the
 * model, expand and error-text state, and two commands. Edit opens a modal window on the model
 * itself. Remove takes this row out of AlarmServiceViewModel's static AlarmDevices list and then
 * runs that class's property-changed handler.
 */
using EventMonitorConfigTool.Models;
using EventMonitorConfigTool.Windows;
using GalaSoft.MvvmLight.CommandWpf;
using CommonServiceLocator;
using Pelco.Phoenix.Common.ViewModel;
using Pelco.Phoenix.Common.Services.ModalDialog;
using Pelco.Phoenix.Common.Services.ModalDialog.Parameters;
using System.Windows;

namespace EventMonitorConfigTool.ViewModels
{
	public class AlarmDeviceViewModel : CommonViewModelBase
	{
		private AlarmDeviceModel _deviceModel;
		private string _errorText;
		private bool _isExpanded;
		private string _nameErrorText;

		public AlarmDeviceViewModel(AlarmDeviceModel deviceModel)
		{
			DeviceModel = deviceModel;
			EditDeviceCommand = new RelayCommand(ExecuteEditDeviceCommand);
			RemoveAlarmDeviceCommand = new RelayCommand(ExecuteRemoveAlarmDeviceCommand);

			IsExpanded = false;
		}

		public string DeviceIp
		{
			get { return DeviceModel.DeviceIp; }
		}

		public string DeviceName
		{
			get { return DeviceModel.DeviceName; }
		}

		public string DeviceType
		{
			get { return DeviceModel.DeviceType; }
		}

		public string DeviceVendor
		{
			get { return DeviceModel.DeviceVendor; }
		}

		public string ErrorText
		{
			get { return _errorText; }
			set { Set(ref _errorText, value); }
		}

		public string Die
		{
			get { return DeviceModel.Die; }
		}

		/// <summary>
		/// Shows "Yes" or "No" from Enabled alone; unlike the model's EnableString, it never shows
		/// "Dead".
		/// </summary>
		public string Enabled
		{
			get { return DeviceModel.Enabled ? "Yes" : "No"; }
		}

		public string InterfaceType
		{
			get { return DeviceModel.InterfaceType; }
		}

		public bool IsExpanded
		{
			get { return _isExpanded; }
			set { Set(ref _isExpanded, value); }
		}

		public string NameErrorText
		{
			get { return _nameErrorText; }
			set { Set(ref _nameErrorText, value); }
		}

		public string NumberInputs
		{
			get { return DeviceModel.NumberInputs; }
		}

		public string NumberOutputs
		{
			get { return DeviceModel.NumberOutputs; }
		}

		public AlarmDeviceModel DeviceModel
		{
			get { return _deviceModel; }
			set { Set(ref _deviceModel, value); }
		}

		public RelayCommand EditDeviceCommand { get; }
		public RelayCommand RemoveAlarmDeviceCommand { get; }

		/// <summary>
		/// Resolved from the service locator on every read.
		/// </summary>
		public static IModalDialogService DialogService => ServiceLocator.Current.GetInstance<IModalDialogService>();

        /// <summary>
        /// Each read builds a new OK-only warning asking the user to remove the custom situations
        /// that use the device first.
        /// </summary>
        public static MessageBoxParameters DialogParameters
        {
            get
            {
                return new MessageBoxParameters(MessageBoxType.Okay, "Warning", "The selected alarm device is in use by one or more custom situations, please remove the custom situations before removing the alarm device.");
            }
        }

        private void ExecuteEditDeviceCommand()
		{
			// The window gets the live model, not a clone. ShowDialog blocks until it closes, and
			// setting Owner keeps it above the main window.
			AddOrEditAlarmDeviceWindowViewModel viewModel = new AddOrEditAlarmDeviceWindowViewModel(DeviceModel);
			AddOrEditAlarmDeviceWindow editAlarmDeviceWindow = new AddOrEditAlarmDeviceWindow
			{
				DataContext = viewModel,
				Owner = Application.Current.MainWindow
			};

			editAlarmDeviceWindow.ShowDialog();
		}

		private void ExecuteRemoveAlarmDeviceCommand()
		{
			ErrorText = string.Empty;
			NameErrorText = string.Empty;

			// The handler runs with a placeholder sender and null event args, and only after the
			// removal, so it sees the list without this row.
			AlarmServiceViewModel.AlarmDevices.Remove(this);
			AlarmServiceViewModel.AlarmServiceViewModel_PropertyChanged(new object(), null);
		}
	}
}
