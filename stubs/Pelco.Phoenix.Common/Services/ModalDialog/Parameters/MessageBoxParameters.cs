// Stand-in for Phoenix.Common's Pelco.Phoenix.Common.Services.ModalDialog.Parameters.
namespace Pelco.Phoenix.Common.Services.ModalDialog.Parameters
{
    public enum MessageBoxType
    {
        Okay
    }

    public class MessageBoxParameters
    {
        public MessageBoxParameters(MessageBoxType type, string title, string message)
        {
            Type = type;
            Title = title;
            Message = message;
        }

        public MessageBoxType Type { get; }
        public string Title { get; }
        public string Message { get; }
    }
}
