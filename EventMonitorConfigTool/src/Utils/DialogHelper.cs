using CommonServiceLocator;
using Pelco.Phoenix.Common.Dialogs;
using Pelco.Phoenix.Common.Windows;

namespace EventMonitorConfigTool.Utils
{
    public static class DialogHelper
    {
        /// <summary>
        /// Asks whether to delete the named item; true when the user confirms.
        /// </summary>
        public static bool ShowDeleteDialog(string name)
        {
            return ShowDeleteDialog("Item", $"\"{name}\"");
        }

        /// <summary>
        /// Asks whether to delete an item of the given type, described by name (such as "the
        /// selected command"); true when the user confirms.
        /// </summary>
        public static bool ShowDeleteDialog(string type, string name)
        {
            var windowManager = ServiceLocator.Current.GetInstance<ICommonGlobalWindowManager>();
            var viewModel = new ConfirmationDialogViewModel($"Delete {type}", $"Are you sure you want to delete {name}?",
                new DialogButtonDefaultCancel("Cancel"), new DialogButtonModel("Delete"));

            return windowManager.ShowConfirmationDialog(viewModel) == true;
        }
    }
}
