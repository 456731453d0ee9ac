// Stand-in for Phoenix.Common's Pelco.Phoenix.Common.Components.Buttons.HoverImageButton.
using System.Windows.Controls;

namespace Pelco.Phoenix.Common.Components.Buttons
{
    public class HoverImageButton : Button
    {
    }
}
