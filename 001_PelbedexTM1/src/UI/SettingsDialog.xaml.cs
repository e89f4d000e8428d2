/*
 * Carries a dialog's nullable OK result and whether connection settings changed.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Pelbedex.TM1.UI
{
    public class SettingsDialogResult
    {
        public bool? OK { get; set; }
        public bool ConnectionSettingsChanged { get; set; }
    }
}
