/*
 * Names twenty cell layouts, each with short Description text: ten uniform grids from 1x1 to 5x5,
 * then ten mixed layouts written as sums of cell groups.
 */
using System.ComponentModel;

namespace EventMonitorConfigTool.Utils
{
    public enum CellLayouts
    {
        [Description("1x1")]
        CellLayout1x1,
        [Description("1x2")]
        CellLayout1x2,
        [Description("2x1")]
        CellLayout2x1,
        [Description("2x2")]
        CellLayout2x2,
        [Description("2x3")]
        CellLayout2x3,
        [Description("3x2")]
        CellLayout3x2,
        [Description("3x3")]
        CellLayout3x3,
        [Description("4x3")]
        CellLayout4x3,
        [Description("4x4")]
        CellLayout4x4,
        [Description("5x5")]
        CellLayout5x5,
        /// <summary>
        /// Order in the name matters here, so 1+12 and 12+1, or 2+8 and 8+2, are separate members,
        /// and 1+4 comes in tall and wide forms.
        /// </summary>
        [Description("1+12")]
        CellLayout1plus12,
        [Description("2+8")]
        CellLayout2plus8,
        [Description("3+4")]
        CellLayout3plus4,
        [Description("1+5")]
        CellLayout1plus5,
        [Description("1+7")]
        CellLayout1plus7,
        [Description("12+1")]
        CellLayout12plus1,
        [Description("8+2")]
        CellLayout8plus2,
        [Description("1+1+4")]
        CellLayout1plus1plus4,
        [Description("1+4 (Tall)")]
        CellLayout1plus4tall,
        [Description("1+4 (Wide)")]
        CellLayout1plus4wide
    }
}
