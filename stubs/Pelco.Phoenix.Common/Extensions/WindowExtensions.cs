// Stand-in for Phoenix.Common's window placement extensions (Pelco.Phoenix.Common.Extensions).
using System.Windows;

namespace Pelco.Phoenix.Common.Extensions
{
    public static class WindowExtensions
    {
        /// <summary>
        /// The window's top on screen; a maximized window's Top does not tell it.
        /// </summary>
        public static double GetActualTop(this Window window)
        {
            return window.WindowState == WindowState.Maximized ? SystemParameters.WorkArea.Top : window.Top;
        }

        public static double GetActualLeft(this Window window)
        {
            return window.WindowState == WindowState.Maximized ? SystemParameters.WorkArea.Left : window.Left;
        }

        public static void CenterWindowOnScreen(this Window window)
        {
            var area = SystemParameters.WorkArea;
            window.Left = area.Left + (area.Width - window.ActualWidth) / 2;
            window.Top = area.Top + (area.Height - window.ActualHeight) / 2;
        }
    }
}
