// Stand-in for Phoenix.Common's Pelco.Phoenix.Common.Windows window manager: its confirmation and error dialogs.
using System.Windows;
using Pelco.Phoenix.Common.Dialogs;

namespace Pelco.Phoenix.Common.Windows
{
    public interface ICommonGlobalWindowManager
    {
        /// <summary>
        /// True when the user confirms, false when they cancel.
        /// </summary>
        bool? ShowConfirmationDialog(ConfirmationDialogViewModel viewModel);

        void ShowErrorDialog(ErrorDialogViewModel viewModel);
    }

    public class CommonGlobalWindowManager : ICommonGlobalWindowManager
    {
        public bool? ShowConfirmationDialog(ConfirmationDialogViewModel viewModel)
        {
            return MessageBox.Show(viewModel.Message, viewModel.Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
        }

        public void ShowErrorDialog(ErrorDialogViewModel viewModel)
        {
            MessageBox.Show(viewModel.Header + "\n" + viewModel.Message, viewModel.Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
