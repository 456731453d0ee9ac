/*
 * Bindable key/value pair that SituationModel fills from, and writes back to, the Vx situation
 * properties array.
 */
using Pelco.Phoenix.Common.ViewModel;

namespace EventMonitorConfigTool.Models
{
    public class PropertyModel : SeObservableObject
    {
        private string _key;
        private string _value;
        
        #region Constructors

        /// <summary>
        /// Starts both values as empty strings; the two-argument constructor stores whatever it is
        /// given, null included.
        /// </summary>
        public PropertyModel()
        {
            Key = string.Empty;
            Value = string.Empty;
        }

        public PropertyModel(string key, string value)
        {
            this.Key = key;
            this.Value = value;
        }
        #endregion

        public string Key { get => _key; set => Set(ref _key, value); }
        public string Value { get => _value; set => Set(ref _value, value); }
    }
}
