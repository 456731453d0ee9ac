/*
 * Names ten commands, each with Description text, from setting a layout and showing or dropping a
 * camera to presets, patterns, relays, monitor state and bookmarks.
 */
using System.ComponentModel;

namespace EventMonitorConfigTool.Utils
{
    public enum CommandNames
    {
        /// <summary>
        /// None is zero, so a default value means no command.
        /// </summary>
        [Description("None")]
        None,
        [Description("Set Layout")]
        SetLayout,
        [Description("Display Camera")]
        DisplayCamera,
        [Description("Disconnect Camera")]
        DisconnectCamera,
        [Description("Go to Preset")]
        GoToPreset,
        [Description("Run Pattern")]
        RunPattern,
        [Description("Set Relay State")]
        SetRelayState,
        [Description("Save Monitor State")]
        SaveMonitorState,
        [Description("Restore Monitor State")]
        RestoreMonitorState,
        [Description("Bookmark")]
        BookMark
    }
}
