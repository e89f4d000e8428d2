/*
 * The startup and about window. Splash picks one of two modes in its constructor: loading mode,
 * where a dispatcher timer animates the Starting text until the window closes, or about mode,
 * which fills identity and licence fields from a LicenseInfo that the Copy button joins onto the
 * clipboard.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Pelbedex.TM1.UI
{
    public partial class Splash : Window
    {
        /// <summary>
        /// Read only in the constructor, for the icon, title, version, about URL and the IsDesktop
        /// flag.
        /// </summary>
        private App _app;
        /// <summary>
        /// Created only in loading mode. It stays null in about mode, which is why Window_Closing
        /// checks it.
        /// </summary>
        private DispatcherTimer _timer;
        private int _counter;

        /// <summary>
        /// The license argument is read only when loading is false, so loading mode never touches
        /// it.
        /// </summary>
        public Splash(App app, bool loading, LicenseInfo license)
        {
            _app = app;
            InitializeComponent();
            Icon = _app.Icon;
            Title = _app.Title;

            if (!_app.IsDesktop)
            {
                // When IsDesktop is false, the image comes from the logo-slice resource in the ui
                // assembly.
                Uri iconUri = new Uri("pack://application:,,,/ui;component/logo-slice.png", UriKind.RelativeOrAbsolute);
                img.Source = BitmapFrame.Create(iconUri);
            }

            txtVersion.Text = "Version: " + _app.Version;
            txtURL.Text = _app.AboutURL;

            // Loading mode keeps the borderless window and the wait cursor from the XAML and only
            // animates the status text.
            if (loading)
            {
                // Time based
                this._timer = new DispatcherTimer();
                // A DispatcherTimer ticks on the UI thread, so Timer_Tick can update controls
                // directly.
                this._timer.Interval = TimeSpan.FromMilliseconds(1000);
                this._timer.Tick += new EventHandler(this.Timer_Tick);
                this._timer.Start();
                txtLoading.Text = "Starting";
            }
            else
            {
                // About mode hides the loading text and shows the identity fields and the Copy
                // button, which start collapsed in the XAML.
                txtLoading.Visibility = Visibility.Collapsed;

                txtCustomerName.Visibility = Visibility.Visible;
                txtLicense.Visibility = Visibility.Visible;
                txtComputerDomain.Visibility = Visibility.Visible;
                txtNetworkDomain.Visibility = Visibility.Visible;
                txtComputerName.Visibility = Visibility.Visible;
                txtUserDomain.Visibility = Visibility.Visible;
                txtUserDnsDomain.Visibility = Visibility.Visible;
                btnCopy.Visibility = Visibility.Visible;

                // Each blank licence value shows Not Available instead of an empty label; the
                // expiry and computer name are shown as given.
                string customerName = string.IsNullOrEmpty(license.Name) ? "Not Available" : license.Name;

                txtCustomerName.Text = "Customer Name: " + customerName;
                txtLicense.Text = "License expiry: " + license.Expiry;
                txtComputerName.Text = "Computer Name: " + license.ComputerName;

                string computerDomain = string.IsNullOrEmpty(license.ComputerDomainName) ? "Not Available" : license.ComputerDomainName;
                txtComputerDomain.Text = "Computer Domain: " + computerDomain;

                string networkDomain = string.IsNullOrEmpty(license.NetworkDomainName) ? "Not Available" : license.NetworkDomainName;
                txtNetworkDomain.Text = "Network Domain: " + networkDomain;

                string userDomain = string.IsNullOrEmpty(license.UserDomain) ? "Not Available" : license.UserDomain;
                txtUserDomain.Text = "User Domain: " + userDomain;

                string userDnsDomain = string.IsNullOrEmpty(license.UserDnsDomain) ? "Not Available" : license.UserDnsDomain;
                txtUserDnsDomain.Text = "User DNS Domain: " + userDnsDomain;

                // A normal border replaces the borderless style. The window is 350 tall for a
                // valid licence, or 380 to make room for the red status row.
                WindowStyle = WindowStyle.SingleBorderWindow;
                if (license.IsValid)
                {
                    Height = 350;
                }
                else
                {
                    // An invalid licence shows its status text in the bottom row; the row and the
                    // text box both start collapsed.
                    txtLicenseStatus.Visibility = Visibility.Visible;
                    txtLicenseStatus.Text = license.Status;

                    grdStatus.Visibility = Visibility.Visible;
                    Height = 380;
                }
                // Replaces the wait cursor set in the XAML, since about mode does no loading.
                Cursor = Cursors.Arrow;
            }
        }

        void Timer_Tick(object sender, EventArgs e)
        {
            // The counter counts 1 to 6, then resets and increments, so the text cycles from
            // Starting. to Starting...... and starts over.
            if (this._counter > 5) this._counter = 0;

            this._counter++;
            this.txtLoading.Text = "Starting" + new string('.', this._counter);
            this.txtLoading.UpdateLayout();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Stops the ticks once the window closes. The null check covers about mode, where no
            // timer exists.
            if (this._timer != null)
            {
                this._timer.Stop();
            }
        }

        private void txtURL_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Passes the about URL text straight to Process.Start, which opens it through the
            // shell.
            Process.Start(txtURL.Text);
        }

        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            // Built from the labels' current text, with the version first.
            var lines = new System.Collections.Generic.List<string>
            {
                txtVersion.Text,
                txtCustomerName.Text,
                txtLicense.Text,
                txtComputerName.Text,
                txtComputerDomain.Text,
                txtNetworkDomain.Text,
                txtUserDomain.Text,
                txtUserDnsDomain.Text
            };
            // The status line is added only when it is visible and not empty, which happens only
            // for an invalid licence in about mode.
            if (txtLicenseStatus.Visibility == Visibility.Visible && !string.IsNullOrEmpty(txtLicenseStatus.Text))
            {
                lines.Add(txtLicenseStatus.Text);
            }

            string clipboardText = string.Join(Environment.NewLine, lines);
            try
            {
                // Clipboard access can throw, for example while another process holds the
                // clipboard; either way the button caption reports the outcome.
                Clipboard.SetText(clipboardText);
                btnCopy.Content = "Copied";
            }
            catch
            {
                btnCopy.Content = "Failed";
            }
        }
    }
}
