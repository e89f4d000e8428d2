/*
 * Sandbox state: a name plus loaded, active, queued and sandbox-dimension inclusion flags.
 */
namespace Pelbedex.TM1.API
{
    public class Sandbox
    {
        public string Name { get; set; }
        public bool IsLoaded { get; set; }
        public bool IsActive { get; set; }
        public bool IsQueued { get; set; }
        public bool IncludeInSandboxDimension { get; set; }
    }
}
