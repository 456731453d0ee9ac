using System.Text.RegularExpressions;
using Pelco.Phoenix.Common.Model;

namespace EventMonitorConfigTool.Utils
{
    /// <summary>
    /// Regular expressions the wizard uses to validate device addresses, device names and generated
    /// situation types and names.
    /// </summary>
    public static class Constants
    {
        public static readonly Regex ValidIpPattern = new Regex(@"^((25[0-5]|(2[0-4]|1\d|[1-9]|)\d)(\.(?!$)|$)){4}$");

        public static readonly Regex ValidNamePattern = new Regex(@"^(?<el>[a-zA-Z0-9-_]+[./]?)+(?<![./])$");

        public static readonly Regex ValidElement = new Regex(@"^([a-zA-Z0-9-_]+[.]{0,3})+(?<![.]{3})$");

        public static readonly Regex NameQuotesRule = new Regex(@"[<>:""\\|?*]");

        /// <summary>
        /// The situation categories a list can be filtered by, by index; index 0 does not filter.
        /// </summary>
        public static readonly SituationType[] SituationTypesFiltering = { SituationType.All, SituationType.CustomSituation };
    }
}
