/*
 * Event data for an element selection: the target cell, arguments, subset, alias and the chosen
 * elements.
 */
using System;
using System.Collections.Generic;

namespace Pelbedex.TM1.UI
{
    public class ElementSelectedEventArgs : EventArgs
    {
        public string Cell { get; set; }
        public string[] Arguments { get; set; }
        public string Subset { get; set; }
        public string Alias { get; set; }

        public List<string> Elements { get; set; }
    }
}
