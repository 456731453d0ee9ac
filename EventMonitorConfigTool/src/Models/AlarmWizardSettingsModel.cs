/*
 * Holds the observable state of an alarm wizard: four flags for optional device properties, the
 * selected device, the source device id, situation name and type strings with their previews, and
 * whether the integration id is used. Each property stores its value through the base class Set
 * helper. The class holds no logic linking one property to another.
 */
using Pelco.Phoenix.Common.ViewModel;

namespace EventMonitorConfigTool.Models
{
    /// <summary>
    /// Contains information about settings within an Alarm Wizard
    /// </summary>
    /// <seealso cref="Pelco.Phoenix.Common.ViewModel.SeObservableObject" />
    public class AlarmWizardSettingsModel : SeObservableObject
    {
        /// <summary>
        /// The four flags start false, so no optional device property is enabled until a caller
        /// turns it on.
        /// </summary>
        private bool _isAddDeviceInputNumberPropertyEnabled;
        private bool _isAddDeviceInputStatePropertyEnabled;
        private bool _isAddDeviceIpPropertyEnabled;
        private bool _isAddDeviceTypePropertyEnabled;
        /// <summary>
        /// Starts null until a device is chosen, and so does _sourceDeviceId.
        /// </summary>
        private PropertyModel _selectedDevice;
        /// <summary>
        /// The situation strings start empty rather than null, so bindings and string operations
        /// see a value before the user types anything.
        /// </summary>
        private string _situationName = string.Empty;
        private string _situationNamePreview = string.Empty;
        private string _situationType = string.Empty;
        private string _situationTypePreview = string.Empty;
        private string _sourceDeviceId;
        private bool _useIntegrationId;

        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmWizardSettingsModel"/> class.
        /// </summary>
        public AlarmWizardSettingsModel()
        {
            // New settings default to using the integration id; every other flag starts false.
            UseIntegrationId = true;
        }

        public bool IsAddDeviceInputNumberPropertyEnabled
        {
            get { return _isAddDeviceInputNumberPropertyEnabled; }
            set { Set(ref _isAddDeviceInputNumberPropertyEnabled, value); }
        }

        public bool IsAddDeviceInputStatePropertyEnabled
        {
            get { return _isAddDeviceInputStatePropertyEnabled; }
            set { Set(ref _isAddDeviceInputStatePropertyEnabled, value); }
        }

        public bool IsAddDeviceIpPropertyEnabled
        {
            get { return _isAddDeviceIpPropertyEnabled; }
            set { Set(ref _isAddDeviceIpPropertyEnabled, value); }
        }

        public bool IsAddDeviceTypePropertyEnabled
        {
            get { return _isAddDeviceTypePropertyEnabled; }
            set { Set(ref _isAddDeviceTypePropertyEnabled, value); }
        }

        public PropertyModel SelectedDevice
        {
            get { return _selectedDevice; }
            set { Set(ref _selectedDevice, value); }
        }

        public string SituationName
        {
            get { return _situationName; }
            set { Set(ref _situationName, value); }
        }

        public string SituationNamePreview
        {
            get { return _situationNamePreview; }
            set { Set(ref _situationNamePreview, value); }
        }

        public string SituationType
        {
            get { return _situationType; }
            set { Set(ref _situationType, value); }
        }

        public string SituationTypePreview
        {
            get { return _situationTypePreview; }
            set { Set(ref _situationTypePreview, value); }
        }

        public string SourceDeviceId
        {
            get { return _sourceDeviceId; }
            set { Set(ref _sourceDeviceId, value); }
        }

        public bool UseIntegrationId
        {
            get { return _useIntegrationId; }
            set { Set(ref _useIntegrationId, value); }
        }
    }
}
