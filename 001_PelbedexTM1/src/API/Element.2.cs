/*
 * Describes an element by name, index, indent, type and a map of string attributes; Parents stays
 * null until something assigns it.
 */
using System;
using System.Collections.Generic;

namespace Pelbedex.TM1.API
{
    public class Element
    {
        public string Name { get; set; }

        public int Index { get; set; }

        public int Indent { get; set; }

        public string Type { get; set; }

        public Dictionary<string, string> Attributes { get; set; }

        #region Async fetched

        public Element[] Parents { get; set; }

        #endregion
    }
}
