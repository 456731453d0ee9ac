/*
 * Backs a dialog that creates or edits one situation property as a key/value pair. When the
 * constructor is given a PropertyModel it fills both fields and the edit header; otherwise it sets
 * up the create header. Save validates that neither field is empty and closes the window with a
 * true dialog result. Editing a field clears its error text, which also satisfies the Save
 * command's CanExecute test again.
 */
using EventMonitorConfigTool.Models;
using GalaSoft.MvvmLight.CommandWpf;
using Pelco.Phoenix.Common.Interfaces;
using Pelco.Phoenix.Common.ViewModel;

namespace EventMonitorConfigTool.ViewModels
{
    internal class AddOrEditPropertyWindowViewModel : CommonViewModelBase
    {
        private string _headerEmphasisText;
        private string _headerText;
        private string _keyErrorText;
        /// <summary>
        /// Both fields start empty, so a new property fails validation until both are typed in.
        /// </summary>
        private string _propertyKey = string.Empty;
        private string _propertyValue = string.Empty;
        private string _valueErrorText;
        private bool _isEditMode;

        public AddOrEditPropertyWindowViewModel(PropertyModel sitProperty = null)
        {
            if (sitProperty != null)
            {
                IsEditMode = true;
                HeaderText = "Edit the Situation Property";
                HeaderEmphasisText = sitProperty.Key;
                PropertyKey = sitProperty.Key;
                PropertyValue = sitProperty.Value;
            }
            else
            {
                HeaderText = "Create a new Situation Property";
                HeaderEmphasisText = null;
            }
            // Save is disabled only while an error text is shown. Since editing a field clears its
            // error, the button comes back once the user changes that field.
            SaveCommand = new RelayCommand<ICloseable>(ExecuteSaveCommand, window =>
            {
                return (string.IsNullOrEmpty(KeyErrorText) && string.IsNullOrEmpty(ValueErrorText));
            });
        }

        public RelayCommand<ICloseable> SaveCommand { get; }

        public string PropertyKey
        {
            get { return _propertyKey; }
            set
            {
                Set(ref _propertyKey, value);
                KeyErrorText = string.Empty;
            }
        }

        public string PropertyValue
        {
            get { return _propertyValue; }
            set
            {
                Set(ref _propertyValue, value);
                ValueErrorText = string.Empty;
            }
        }

        public string HeaderText
        {
            get { return _headerText; }
            set { Set(ref _headerText, value); }
        }

        public string HeaderEmphasisText
        {
            get { return _headerEmphasisText; }
            set { Set(ref _headerEmphasisText, value); }
        }

        public bool IsEditMode
        {
            get { return _isEditMode; }
            set { Set(ref _isEditMode, value); }
        }

        public string KeyErrorText
        {
            get { return _keyErrorText; }
            set { Set(ref _keyErrorText, value); }
        }

        public string ValueErrorText
        {
            get { return _valueErrorText; }
            set { Set(ref _valueErrorText, value); }
        }

        private void ExecuteSaveCommand(ICloseable window)
        {
            if (window == null) return;

            // The check runs even though CanExecute passed, because the error texts are empty
            // until validation first runs.
            ValidateFields();

            if (!string.IsNullOrEmpty(KeyErrorText) || !string.IsNullOrEmpty(ValueErrorText))
                return;

            window.DialogResult = true;
            window.Close();
        }

        /// <summary>
        /// Public, and resets both texts before checking. Both fields are tested independently, so
        /// both messages can appear at once.
        /// </summary>
        public void ValidateFields()
        {
            KeyErrorText = string.Empty;
            ValueErrorText = string.Empty;

            if (string.IsNullOrEmpty(PropertyKey))
            {
                KeyErrorText = "The Key can not be empty.";
            }

            if (string.IsNullOrEmpty(PropertyValue))
            {
                ValueErrorText = "The Value can not be empty.";
            }
        }
    }
}
