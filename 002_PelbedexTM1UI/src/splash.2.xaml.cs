/*
 * Shows one window in one of two modes, chosen when it is built: an animated "Starting" message
 * driven by a one-second dispatcher timer, or a panel of license and machine details with a copy
 * button. The timer exists only in loading mode, and the closing handler stops it. The copy
 * handler reads back the texts the constructor filled in, so those text fields and the list it
 * copies must be kept in step. Clicking the URL text launches it through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// Splash Window.
    /// </summary>
    public partial class Splash : Window
    {
        #region Private variables

        private App _app;
        /// <summary>
        /// Created only when loading is true. It stays null in license mode, which is why
        /// Window_Closing checks it before stopping.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Number of dots shown after "Starting". It starts at 0 and then cycles from 1 to 6.
        /// </summary>
        private int _counter;
       
        #endregion

        public Splash(App app, bool loading, LicenseInfo license)
        {
            _app = app;
            InitializeComponent();

            Icon = _app.Icon;
            Title = _app.Title;

            // When not running on desktop, set the logo from the application resources
            if(!_app.IsDesktop)
            {
                // Loads the logo from the resources of the ui assembly; in desktop mode img keeps
                // the source it already has.
                Uri uri = new Uri("pack://application:,,,/ui;component/logo-slice.png", UriKind.RelativeOrAbsolute);
                img.Source = System.Windows.Media.Imaging.BitmapFrame.Create(uri);
            }

            txtVersion.Text = string.Format("Version: {0}", _app.Version);
            txtURL.Text = _app.AboutURL;

            // Startup loading
            if (loading)
            {
                // DispatcherTimer ticks run on the UI thread, so Timer_Tick can set text without
                // marshalling.
                _timer = new DispatcherTimer();
                _timer.Interval = TimeSpan.FromMilliseconds(1000);
                _timer.Tick += Timer_Tick;
                _timer.Start();

                txtLoading.Text = "Starting";
            }
            // license info
            else
            {
                // License mode: hide the loading text and reveal the detail fields and the copy
                // button.
                txtLoading.Visibility = Visibility.Hidden;
                
                txtCustomerName.Visibility = Visibility.Visible;
                txtLicense.Visibility = Visibility.Visible;
                txtComputerDomain.Visibility = Visibility.Visible;
                txtNetworkDomain.Visibility = Visibility.Visible;
                txtComputerName.Visibility = Visibility.Visible;
                txtUserDomain.Visibility = Visibility.Visible;
                txtUserDnsDomain.Visibility = Visibility.Visible;
                btnCopy.Visibility = Visibility.Visible;

                // A null or empty value shows as "Not Available"; expiry and computer name are
                // shown as they are.
                string name = string.IsNullOrEmpty(license.Name) ? "Not Available" : license.Name;
                txtCustomerName.Text = string.Format("Customer Name: {0}", name);
                txtLicense.Text = string.Format("License expiry: {0}", license.Expiry);
                txtComputerName.Text = string.Format("Computer Name: {0}", license.ComputerName);

                string computerDomain = string.IsNullOrEmpty(license.ComputerDomainName) ? "Not Available" : license.ComputerDomainName;
                txtComputerDomain.Text = string.Format("Computer Domain: {0}", computerDomain);

                string networkDomain = string.IsNullOrEmpty(license.NetworkDomainName) ? "Not Available" : license.NetworkDomainName;
                txtNetworkDomain.Text = string.Format("Network Domain: {0}", networkDomain);

                string userDomain = string.IsNullOrEmpty(license.UserDomain) ? "Not Available" : license.UserDomain;
                txtUserDomain.Text = string.Format("User Domain: {0}", userDomain);

                string userDnsDomain = string.IsNullOrEmpty(license.UserDnsDomain) ? "Not Available" : license.UserDnsDomain;
                txtUserDnsDomain.Text = string.Format("User DNS Domain: {0}", userDnsDomain);

                WindowStyle = WindowStyle.SingleBorderWindow;

                // An invalid license also reveals the status text and its grid, so the window
                // grows from 350 to 380 to make room for them.
                if (license.IsValid)
                    Height = 350;
                else
                {
                    txtLicenseStatus.Visibility = Visibility.Visible;
                    txtLicenseStatus.Text = license.Status;
                    grdStatus.Visibility = Visibility.Visible;
                    Height = 380;
                }

                Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        #region Splash UI

        /// <summary>
        /// Timer tick.
        /// </summary>
        /// <param name="sender">object.</param>
        /// <param name="e">EventArgs.</param>
        private void Timer_Tick(object sender, EventArgs e)
        {
            // At 6 the counter resets to 0 and is then incremented to 1, so the text cycles from
            // "Starting." to "Starting......" and back.
            if (_counter > 5)
                _counter = 0;
            _counter++;
            txtLoading.Text = "Starting" + new string('.', _counter);
            txtLoading.UpdateLayout();
        }

        /// <summary>
        /// When the window is closing.
        /// </summary>
        /// <param name="sender">object.</param>
        /// <param name="e">CancelEventArgs.</param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stopping the timer keeps ticks from updating the text of a window that has closed.
            if (_timer != null)
                _timer.Stop();
        }

        /// <summary>
        /// Open the about URL.
        /// </summary>
        /// <param name="sender">object.</param>
        /// <param name="e">MouseButtonEventArgs.</param>
        private void txtURL_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Hands the displayed text to the shell, which opens it with its default handler.
            Process.Start(txtURL.Text);
        }

        /// <summary>
        /// Copy the license information to clipboard.
        /// </summary>
        /// <param name="sender">Button.</param>
        /// <param name="e">RoutedEventArgs.</param>
        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            // Collects the shown lines in display order, one per line in the copied text.
            List<string> lines = new List<string>() { txtVersion.Text, txtCustomerName.Text, txtComputerName.Text, txtComputerDomain.Text, txtNetworkDomain.Text, txtUserDomain.Text, txtUserDnsDomain.Text };

            // The status line is added only when the invalid-license row is visible and has text.
            if (txtLicenseStatus.Visibility == Visibility.Visible && !string.IsNullOrEmpty(txtLicenseStatus.Text))
                lines.Add(txtLicenseStatus.Text);

            string text = string.Join(Environment.NewLine, lines);

            // Clipboard.SetText can throw, for example when another process holds the clipboard.
            // The outcome is reported on the button caption instead of being raised.
            try
            {
                Clipboard.SetText(text);
                btnCopy.Content = "Copied";
            }
            catch
            {
                btnCopy.Content = "Failed";
            }

        }

        #endregion
    }
}
