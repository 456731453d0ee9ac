// Stand-in for Phoenix.Common's dialog windows (Pelco.Phoenix.Common.Dialogs).
using System.Windows;
using Pelco.Phoenix.Common.Interfaces;

namespace Pelco.Phoenix.Common.Dialogs
{
    /// <summary>
    /// A window that view models can close through ICloseable.
    /// </summary>
    public class DialogWindow : Window, ICloseable
    {
    }

    public class LargeHighVisibilityDialog : DialogWindow
    {
    }
}
