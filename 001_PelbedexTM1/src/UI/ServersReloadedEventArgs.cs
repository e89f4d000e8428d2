/*
 * Event data carrying the user preferences after servers reload.
 */
using System;

namespace Pelbedex.TM1.UI
{
    public class ServersReloadedEventArgs : EventArgs
    {
        public ArcUserPreferences UserPref { get; set; }
    }
}
