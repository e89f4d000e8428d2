/*
 * Describes a license: its name, expiry, status text and IsValid flag, plus the computer name and
 * network, computer and user domain details recorded alongside it.
 */
namespace Pelbedex.TM1.UI
{
    public class LicenseInfo
    {
        public string Name { get; set; }
        public string Expiry { get; set; }
        public string ComputerName { get; set; }
        public string NetworkDomainName { get; set; }
        public string ComputerDomainName { get; set; }
        public string UserDomain { get; set; }
        public string UserDnsDomain { get; set; }
        public string Status { get; set; }
        public bool IsValid { get; set; }
    }
}
