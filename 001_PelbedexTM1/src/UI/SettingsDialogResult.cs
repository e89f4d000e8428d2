/*
 * Outcome of a settings dialog: a nullable OK flag and whether connection settings changed.
 */
using System;

namespace Pelbedex.TM1.UI
{
    public class SettingsDialogResult
    {
        public Nullable<bool> OK { get; set; }
        public bool ConnectionSettingsChanged { get; set; }
    }
}
