// Stand-in for Phoenix.Common's Pelco.Phoenix.Common.Components.SePasswordBox and IHaveMaskedText.
using System.Windows.Controls;

namespace Pelco.Phoenix.Common.Components
{
    /// <summary>
    /// Something that holds text typed in a masked field.
    /// </summary>
    public interface IHaveMaskedText
    {
        string MaskedText { get; }
    }

    /// <summary>
    /// A password box whose typed text a view model reads through IHaveMaskedText.
    /// </summary>
    public class SePasswordBox : UserControl, IHaveMaskedText
    {
        private readonly PasswordBox _passwordBox = new PasswordBox();

        public SePasswordBox()
        {
            Content = _passwordBox;
        }

        public string MaskedText => _passwordBox.Password;
    }
}
