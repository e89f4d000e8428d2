/*
 * Describes a browser engine through interfaces, so windows can host a web page without depending
 * on one control. The factory places a view inside a WPF Border. The view then loads pages, runs
 * script, exposes a bridge object to the page and raises navigation, download and window events.
 * ServerCommands enumerates named commands.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Pelbedex.TM1.UI {
    public interface IBrowserHostFactory {
        IBrowserView CreatePreloadedView(Border host, string url, bool allowPermissionRequests);
        IBrowserView CreateView(Border host, bool allowPermissionRequests, bool networkTrace);
    }

    public interface IBrowserView {
        void LoadUrl(string url);

        void Reload();

        string Url { get; }

        //it will wait until the page is loaded
        bool WaitForPageLoad(int timeoutMs);

        // wait for a new navigation to complete
        bool WaitForNextPageLoad(int timeoutMs);

        /// <summary>
        /// The result comes back as a plain object, so callers must cast it to use a value.
        /// </summary>
        object EvalScript(string script);

        void AttachBridge(object bridge);

        void Print();

        void OpenDevTools();

        double ZoomFactor { get; set; }

        System.Windows.FrameworkElement HostElement { get; }

        System.Windows.Threading.Dispatcher Dispatcher { get; }

        void Download(string url, string filePath, Action<bool> completed);

        List<System.Net.Cookie> TryReadCookies(string url, out string notReadyReason);

        /// <summary>
        /// SubsetEditor calls this only when the app is closing, which keeps its view alive across
        /// hides and reloads.
        /// </summary>
        void DisposeWebView();

        // Events

        event EventHandler<BrowserNewWindowEventArgs> NewWindowRequested;

        event EventHandler<BrowserDownloadStartingEventArgs> DownloadStarting;

        event EventHandler<BrowserDownloadCompletedEventArgs> DownloadCompleted;

        event EventHandler<BrowserResponseReceivedEventArgs> ResponseReceived;

        event EventHandler<BrowserLoadCompletedEventArgs> LoadCompleted;

        event EventHandler<BrowserLoadFailedEventArgs> LoadFailed;

        event EventHandler ZoomFactorChanged;

        event EventHandler CloseRequested;
    }

    public enum ServerCommands {
        Print,
        CopyLink,
        NewWindow,
        NewObject,
        JavaScript,
        ActiveUsers,
        About
    }
}
