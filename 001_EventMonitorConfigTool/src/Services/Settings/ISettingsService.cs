using EventMonitorConfigTool.Models;
using Microsoft.Practices.Unity;
using Pelco.Phoenix.Common.ExternalEvents;
using System.Collections.ObjectModel;
using Pelco.Phoenix.Common.Services.ModalDialog;

namespace EventMonitorConfigTool.Services.Settings
{
	/// <summary>
	/// Holds the alarm and custom situation configuration, the local settings and the save and load
	/// operations for the tool.
	/// </summary>
	public interface ISettingsService
	{
		AlarmSettingsModel AlarmConfig { get; }
		bool AppStateChanged { get; }
		bool CustomSituationsChanged { get; }
		AlarmNotificationSettingsModel CustomSituationDefaults { get; }
		ObservableCollection<CustomSituationModel> CustomSituationList { get; }
		UnitySettingsModel DefaultUnitySettings { get; set; }
		UnitySettingsModel DifferentUnitySettings { get; set; }
		int Frequency { get; set; }
		bool FrequencyChanged { get; }
		/// <summary>
		/// Typed as AlarmDevice, not AlarmDeviceModel like the members that add, edit and remove
		/// devices.
		/// </summary>
		AlarmDevice GenericDevice { get; }
		LocalSettingsModel LocalSettings { get; }
		IModalDialogService ModalDialogService { get; set; }
		void AddAlarmDevice(AlarmDeviceModel newAlarmDevice);
		void AddCustomSituation(CustomSituationModel newCustomSituation);
		/// <summary>
		/// The *Changed flags report unsaved changes for the parts of the configuration they name.
		/// </summary>
		bool DidConfigChange { get; }
		void EditAlarmDevice(AlarmDeviceModel originalAlarmDevice, AlarmDeviceModel editedAlarmDevice);
		void EditCustomSituation(CustomSituationModel originalCustomSituation, CustomSituationModel editedCustomSituation);
		void GenerateAlarmConfig();
		void GenerateCustomSituationList();
		void LoadCachedSettings();
		void LoadCustomSituationList();
		void RemoveAlarmDevice(AlarmDeviceModel alarmDeviceToRemove);
		void RemoveCustomSituation(CustomSituationModel customSituationToRemove);
		void SaveAppSettings();
		void SaveLocalSettings();
		void SaveSitSettings();
		void SaveState();
		void Setup();
        void LoadSettings();
        void LoadGenericDeviceInternal();
	}
}
