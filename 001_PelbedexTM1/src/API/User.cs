/*
 * Plain data for a user: name, friendly name, type, and active and enabled flags.
 */
namespace Pelbedex.TM1.API
{
    public class User
    {
        public string Name { get; set; }
        public string FriendlyName { get; set; }
        public string Type { get; set; }
        public bool IsActive { get; set; }
        public bool Enabled { get; set; }
    }
}
