// Stand-in for the video system and its SDK, VxSdkNet: result values and the SDK's
// connection event. The system itself lives in one XML file, see VXSystem.
namespace VxSdkNet.Results
{
    /// <summary>
    /// The result of an SDK call. Numbering starts at 1, so default(Value) is no named member.
    /// The three licence names exist because callers name them; this stand-in models no licence
    /// and never returns them.
    /// </summary>
    public enum Value
    {
        Success = 1,
        Unknown,
        Unreachable,
        InvalidCredentials,
        Unauthorized,
        NotFound,
        Conflict,
        InvalidParameter,
        ClientLicenseExpired,
        ClientLicenseGracePeriodDone,
        ClientLicenseIsGrace
    }
}

namespace VxSdkNet.Enums
{
    /// <summary>The kind of a device of the system.</summary>
    public enum DeviceType
    {
        Encoder,
        Decoder
    }
}

namespace VxSdkNet
{
    public delegate void InternalEventHandler(InternalEvent internalEvent);

    /// <summary>A change of the SDK's connection to the system.</summary>
    public class InternalEvent
    {
        public enum EventType
        {
            Connected,
            Disconnected,
            Unauthorized,
            Retry
        }

        public InternalEvent(EventType type) { Type = type; }

        public EventType Type { get; }
    }
}
