/*
 * Event arguments for a login, carrying the instance as a string.
 */
using System;

namespace Pelbedex.TM1.API
{
    public class LoggedInEventArgs : EventArgs
    {
        public string Instance { get; set; }
    }
}
