/*
 * Holds the address and credentials for one VideoXpert login and judges whether they are enough to
 * try one.
 */
namespace EventMonitorConfigTool.Services.VideoXpert.Types
{
    public class VxInfo
    {
        public string Host { get; set; }
        public ushort Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string AuthToken { get; set; }
        public bool UseSsl { get; set; }

        /// <summary>
        /// True only with a non-empty Host, a non-zero Port, and either both Username and Password
        /// or an AuthToken; a host with port 443 and only a token passes.
        /// </summary>
        public bool IsValid
        {
            get
            {
                var valid = !string.IsNullOrEmpty(Host);
                valid &= Port != 0;
                var hasCredentials = (valid && !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password));
                var hasToken = (valid && !string.IsNullOrEmpty(AuthToken));
                valid = hasCredentials || hasToken;
                return valid;
            }
        }
    }
}
