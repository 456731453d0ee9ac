// Stand-in for Phoenix.Common's confirmation and error dialog models (Pelco.Phoenix.Common.Dialogs).
namespace Pelco.Phoenix.Common.Dialogs
{
    public class DialogButtonModel
    {
        public DialogButtonModel(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    /// <summary>
    /// The button that cancels a dialog.
    /// </summary>
    public class DialogButtonDefaultCancel : DialogButtonModel
    {
        public DialogButtonDefaultCancel(string text) : base(text)
        {
        }
    }

    /// <summary>
    /// A question with a cancel and a confirm button.
    /// </summary>
    public class ConfirmationDialogViewModel
    {
        public ConfirmationDialogViewModel(string title, string message, DialogButtonDefaultCancel cancelButton, DialogButtonModel confirmButton)
        {
            Title = title;
            Message = message;
            CancelButton = cancelButton;
            ConfirmButton = confirmButton;
        }

        public string Title { get; }
        public string Message { get; }
        public DialogButtonDefaultCancel CancelButton { get; }
        public DialogButtonModel ConfirmButton { get; }
    }

    public class ErrorDialogViewModel
    {
        public ErrorDialogViewModel(string title, string header, string message, double width = 400d)
        {
            Title = title;
            Header = header;
            Message = message;
            Width = width;
        }

        public string Title { get; }
        public string Header { get; }
        public string Message { get; }
        public double Width { get; }
    }
}
