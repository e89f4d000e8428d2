/*
 * Contract for the desktop host's UI layer: splash and about screens, settings load and save,
 * server explorer, subset editor, browser windows, logins, and reading preferences and cookies. It
 * also declares five events, each with its own delegate type below.
 */
using System.Collections.Generic;
using System.Net;
using System.Windows;

namespace Pelbedex.TM1.UI
{
    public interface IApp
    {
        void ShowSplash();

        void CloseSplash();

        void ShowAbout(LicenseInfo license);

        /// <summary>
        /// Unlike LoadSettings, Load takes a flag that tells a first load apart from a reload.
        /// </summary>
        Settings Load(bool isSettingsReload);

        Settings LoadSettings();

        void SaveSettings(Settings settings);

        void ShowDeveloperTools();

        /// <summary>
        /// The flag chooses dialog or non-dialog display, and the shown Window is returned to the
        /// caller.
        /// </summary>
        Window ShowServerExplorer(bool dialog);

        void ReloadBrowsers();

        void Login(API.Instance instance);

        void ShowSubsetEditor(string cell, string[] arguments, string instance, string dimension, string hierarchy, string subset, string alias, string element);

        void ShowBrowser(string title, string url);

        SettingsDialogResult ShowSettings();

        void ReloadInstances();

        /// <summary>
        /// Takes every login detail as a separate string, where Login takes an API.Instance.
        /// </summary>
        void SliceLogin(string serverGroup, string serverName, string userName, string password, string loginMode, string camNamespace, string camPassport);

        ArcUserPreferences GetUserPreferencesFromLocalStorage();

        List<Cookie> GetArcCookies(string arcUrl);

        event NewWindowEventHandler NewWindow;

        event DownloadCompleteEventHandler DownloadComplete;

        event RequestCompleteEventHandler RequestComplete;

        event ElementSelectedEventHandler ElementSelected;

        event ServersReloadedEventHandler ServersReloaded;

        /// <summary>
        /// Declared here directly, not through IDisposable, so a using statement on an IApp
        /// variable will not compile; callers must call it explicitly.
        /// </summary>
        void Dispose();
    }

    /// <summary>
    /// Each event has a named delegate type paired with its own event arguments class, not
    /// EventHandler&lt;T&gt;.
    /// </summary>
    public delegate void NewWindowEventHandler(object sender, NewWindowEventArgs e);

    public delegate void DownloadCompleteEventHandler(object sender, DownloadCompleteEventArgs e);

    public delegate void RequestCompleteEventHandler(object sender, RequestCompleteEventArgs e);

    public delegate void ElementSelectedEventHandler(object sender, ElementSelectedEventArgs e);

    public delegate void ServersReloadedEventHandler(object sender, ServersReloadedEventArgs e);
}
