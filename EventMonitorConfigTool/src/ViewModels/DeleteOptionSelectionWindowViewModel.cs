/*
 * Backs a delete-confirmation dialog. The constructor fills the header and question text from the
 * given name and type, records which delete scopes are allowed, and starts Result at Cancel. The
 * bound RemoveLocal and RemoveFromSystem flags become a Result only when ConfirmationCommand runs,
 * and that command also closes the window. A dialog dismissed any other way leaves Result at
 * Cancel.
 */
using GalaSoft.MvvmLight.CommandWpf;
using Pelco.Phoenix.Common.Interfaces;
using Pelco.Phoenix.Common.ViewModel;

namespace EventMonitorConfigTool.ViewModels
{
    public class DeleteOptionSelectionWindowViewModel : CommonViewModelBase
    {
        #region Fields

        private string _dialogText;
        private string _headerText;
        private bool _canDeleteFromSystem;
        private bool _canDeleteFromLocalAndSystem;
        private bool _removeFromSystem;
        private bool _removeLocal;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// name and type are used only in the display strings; for example, name "Cam1" and type
        /// "Camera" give the header "Delete Camera" and the text "Are you sure you want to delete
        /// Cam1?".
        /// </summary>
        public DeleteOptionSelectionWindowViewModel(bool canDeleteFromSystem, bool canDeleteFromLocalAndSystem, string name, string type)
        {
            HeaderText = $"Delete {type}";
            DialogText = $"Are you sure you want to delete {name}?";
            CanDeleteFromLocalAndSystem = canDeleteFromLocalAndSystem;
            CanDeleteFromSystem = canDeleteFromSystem;
            // Cancel remains the outcome unless the confirmation command runs.
            Result = Utils.DeviceDeleteOptions.Cancel;
            ConfirmationCommand = new RelayCommand<ICloseable>(ExecuteConfirmationCommand);
        }

        #endregion Constructors

        #region Properties

        public RelayCommand<ICloseable> ConfirmationCommand { get; }

        /// <summary>
        /// Flag for whether to delete from remote system.
        /// </summary>
        public bool RemoveFromSystem
        {
            get { return _removeFromSystem; }
            set
            {
                Set(ref _removeFromSystem, value);
            }
        }

        /// <summary>
        /// Flag for whether to delete from Event Monitor.
        /// </summary>
        public bool RemoveLocal
        {
            get { return _removeLocal; }
            set
            {
                Set(ref _removeLocal, value);
            }
        }

        public bool CanDeleteFromSystem
        {
            get { return _canDeleteFromSystem; }
            set
            {
                Set(ref _canDeleteFromSystem, value);
            }
        }

        public bool CanDeleteFromLocalAndSystem
        {
            get { return _canDeleteFromLocalAndSystem; }
            set
            {
                Set(ref _canDeleteFromLocalAndSystem, value);
            }
        }

        public string DialogText
        {
            get { return _dialogText; }
            set
            {
                Set(ref _dialogText, value);
            }
        }

        public string HeaderText
        {
            get { return _headerText; }
            set
            {
                Set(ref _headerText, value);
            }
        }

        /// <summary>
        /// Final delete operation. Set when user clicks okay.
        /// </summary>
        public Utils.DeviceDeleteOptions Result { get; private set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The two flags are checked in order, and the later check wins. Neither flag set gives
        /// None, only RemoveLocal gives Local, and RemoveFromSystem gives Both whether or not
        /// RemoveLocal is set. Result is assigned before window.Close, so it is already final when
        /// the dialog closes.
        /// </summary>
        private void ExecuteConfirmationCommand(ICloseable window)
        {
            Result = Utils.DeviceDeleteOptions.None;
            if (RemoveLocal)
            {
                Result = Utils.DeviceDeleteOptions.Local;
            }
            if (RemoveFromSystem)
            {
                Result = Utils.DeviceDeleteOptions.Both;
            }
            window.Close();
        }

        #endregion Methods
    }
}
