/*
 * Process parameter with its prompt, value and type name.
 */
using System;

namespace Pelbedex.TM1.API
{
    public class Parameter
    {
        public string Name { get; set; }

        public string Prompt { get; set; }

        public Object Value { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// Joins name and type for display, such as "Region (String)"; a null Type gives "Region
        /// ()".
        /// </summary>
        public string NameType
        {
            get
            {
                return Name + " (" + Type + ")";
            }

        }
    }
}
