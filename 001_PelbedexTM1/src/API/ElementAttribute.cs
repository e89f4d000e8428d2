/*
 * Describes an attribute that a hierarchy's elements can carry, listed in
 * Hierarchy.ElementAttributes.
 */
using System;

namespace Pelbedex.TM1.API
{
    public class ElementAttribute
    {
        /// <summary>
        /// Name of the attribute
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Type of the attribute
        /// </summary>
        public string Type { get; set; }
    }
}
