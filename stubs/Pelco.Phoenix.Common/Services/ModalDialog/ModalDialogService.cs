// Stand-in for Phoenix.Common's Pelco.Phoenix.Common.Services.ModalDialog service.
using System.Windows;

namespace Pelco.Phoenix.Common.Services.ModalDialog
{
    public interface IModalDialogService
    {
        /// <summary>
        /// Shows a new TWindow modally with the view model as its data context.
        /// </summary>
        bool? ShowModalDialog<TWindow>(object viewModel, Window owner = null) where TWindow : Window, new();

        bool? ShowModalDialog(Window window);
    }

    public class ModalDialogService : IModalDialogService
    {
        public bool? ShowModalDialog<TWindow>(object viewModel, Window owner = null) where TWindow : Window, new()
        {
            var window = new TWindow
            {
                DataContext = viewModel,
                Owner = owner
            };
            return window.ShowDialog();
        }

        public bool? ShowModalDialog(Window window)
        {
            return window.ShowDialog();
        }
    }
}
