/*
 * Event data holding the target URL for a new window.
 */
using System;

namespace Pelbedex.TM1.UI
{
    public class NewWindowEventArgs : EventArgs
    {
        public string TargetUrl { get; set; }
    }
}
