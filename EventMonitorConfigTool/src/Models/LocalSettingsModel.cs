/*
 * Holds one bindable setting, the default situation prefix, raising change notification through
 * the base class Set call.
 */
using Pelco.Phoenix.Common.ViewModel;

namespace EventMonitorConfigTool.Models
{
    public class LocalSettingsModel :SeObservableObject
    {
     #region Properties
        private string _defaultSituationPrefix;
        
        public string DefaultSituationPrefix { get => _defaultSituationPrefix; set => Set(ref _defaultSituationPrefix, value); }

        #endregion
    }
}
