/*
 * Event data carrying the file path of a finished download.
 */
using System;

namespace Pelbedex.TM1.UI
{
    public class DownloadCompleteEventArgs : EventArgs
    {
        public string Path { get; set; }
    }
}
