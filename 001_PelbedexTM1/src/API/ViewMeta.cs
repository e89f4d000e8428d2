/*
 * View metadata: expand-above flags and alias names, each held in a string-keyed dictionary.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.API
{
    public class ViewMeta
    {
        public Dictionary<string, bool> ExpandAboves { get; set; }
        public Dictionary<string, string> Aliases { get; set; }
    }
}
