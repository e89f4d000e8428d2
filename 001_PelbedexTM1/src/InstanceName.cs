/*
 * Parses "instance:name" or "instance:name:id" into trimmed parts, and flags any other number of
 * colon-separated parts as invalid.
 */
using System;


namespace Pelbedex.TM1
{
    public class InstanceName
    {
        public string Instance { get; private set; }
        public string Name { get; private set; }
        public string ID { get; private set; }
        public bool IsInvalid { get; private set; }
        public bool Has3Parts { get; private set; }

        public static InstanceName Split(string name)
        {
            var parts = name.Split(':');

            // Example: "a" or "a:b:c:d" gives an instance with IsInvalid set and every string
            // null.
            if (parts.Length < 2 || parts.Length > 3)
            {
                return new InstanceName { IsInvalid = true };
            }

            var instanceName = new InstanceName { Instance = parts[0].Trim(), Name = parts[1].Trim() };

            if (parts.Length == 3)
            {
                instanceName.ID = parts[2].Trim();
                instanceName.Has3Parts = true;
            }

            return instanceName;
        }

        public override string ToString()
        {
            // Leaves out ID, so a three-part name formats back to two parts.
            return Instance + ":" + Name;
        }
    }
}
