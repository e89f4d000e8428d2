/*
 * Sandbox name with flags for loaded, active and queued states and for inclusion in the sandbox
 * dimension.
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
