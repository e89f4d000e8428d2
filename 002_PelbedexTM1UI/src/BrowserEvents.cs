/*
 * Holds the data shapes passed between page scripts, the context-menu code and the embedded
 * browser's navigation, download and load events. JavaScriptMenu is the JSON shape that Newtonsoft
 * deserializes from script payloads, and Children gives it one nested level. In the event-args
 * classes, internal setters keep input values assignable only within this assembly. Public setters
 * such as Accepted, FilePath, ShowDialog and ErrorHtml let a handler pass a decision back to
 * whoever raised the event.
 */
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using NLog;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// Json.NET matches JSON keys to these properties case-insensitively by default. A key that is
    /// missing leaves the property null, or false for Disabled.
    /// </summary>
    public class JavaScriptMenu
    {
        public string ID { get; set; }
        public string Text { get; set; }
        public string Icon { get; set; }
        public bool Disabled { get; set; }
        /// <summary>
        /// This is null when the JSON omits it. ShowContextMenu renders these items only under a
        /// top-level entry.
        /// </summary>
        public JavaScriptMenu[] Children { get; set; }
    }

    public class ContextMenuOptions
    {
        public ServerCommands Command { get; set; }
        public string ID { get; set; }
        public string Data { get; set; }
    }

    public class BrowserNewWindowEventArgs : EventArgs
    {
        public string TargetUrl { get; internal set; }
        public bool Accepted { get; set; }
    }

    public class BrowserDownloadStartingEventArgs : EventArgs
    {
        public string Url { get; internal set; }
        public string FilePath { get; set; }
        public bool ShowDialog { get; set; }
    }

    public class BrowserDownloadCompletedEventArgs : EventArgs
    {
        public string FullPath { get; internal set; }
    }

    public class BrowserResponseReceivedEventArgs : EventArgs
    {
        public Request Request { get; internal set; }
        public Response Response { get; internal set; }
    }

    public class BrowserLoadCompletedEventArgs : EventArgs
    {
        public string Url { get; internal set; }
    }

    public class BrowserLoadFailedEventArgs : EventArgs
    {
        public string Url { get; internal set; }
        public string ErrorCode { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public string ErrorDescription { get; internal set; }
        public System.Exception Exception { get; internal set; }

        // HTML string to load. If defined, this will override the content that was intended to be loaded
        public string ErrorHtml { get; set; }
    }
}
