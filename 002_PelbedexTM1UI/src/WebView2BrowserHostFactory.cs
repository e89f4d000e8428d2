using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using NLog;

namespace Pelbedex.TM1.UI
{
    internal class WebView2BrowserHostFactory : IBrowserHostFactory
    {
        private readonly string _appDataPath;
        private readonly Func<string> _arcUrlProvider;

        public WebView2BrowserHostFactory(string appDataPath, Func<string> arcUrlProvider)
        {
            _appDataPath = appDataPath;
            _arcUrlProvider = arcUrlProvider;
        }

        public IBrowserView CreatePreloadedView(Border host, string url, bool allowPermissionRequests)
        {
            var view = new WebView2BrowserView(host, _appDataPath, allowPermissionRequests, false, _arcUrlProvider);
            view.LoadUrl(url);
            return view;
        }

        public IBrowserView CreateView(Border host, bool allowPermissionRequests, bool networkTrace)
        {
            return new WebView2BrowserView(host, _appDataPath, allowPermissionRequests, networkTrace, _arcUrlProvider);
        }
    }

    /// <summary>
    /// Shared, process-wide Microsoft Edge WebView2 environment.
    /// All Slice browser instances (Server Explorer and savepoints, including preloaded ones)
    /// use a single environment so that they share cookies and share the same user data folder.
    /// </summary>
    internal static class WebView2Engine
    {
        internal const string RuntimeDownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";
        private static readonly object _lock = new object();
        private static ILogger _logger = LogManager.GetCurrentClassLogger();
        private static Task<CoreWebView2Environment> _environmentTask;
        private static bool _cacheClearPending;
        private static Task _cacheClearTask;

        /// <summary>
        /// Guards the one-time provisioning of the WebView2Loader native loader.
        /// When the WebView2 assembly is loaded from disk, the loader next to it is used as is;
        /// otherwise the loader is extracted from the embedded resource once.
        /// </summary>
        private static readonly object _loaderLock = new object();
        private static bool _loaderReady;

        internal static void EnsureLoaderDllAvailable()
        {
            lock (_loaderLock)
            {
                if (_loaderReady)
                    return;

                // The WebView2 assembly has a location on disk: the native loader is resolved next to it
                if (!string.IsNullOrEmpty(typeof(CoreWebView2Environment).Assembly.Location))
                {
                    _loaderReady = true;
                    return;
                }

                // The assembly is loaded from memory (a packed single .exe): point the loader at an
                // on-disk folder provisioned from the resource
                var loaderFolder = ExtractLoaderDll();
                CoreWebView2Environment.SetLoaderDllFolderPath(loaderFolder);
                _logger.Info("Packed add-in: using WebView2Loader.dll from {0}", loaderFolder);
                _loaderReady = true;
            }
        }

        /// <summary>
        /// Extracts the Microsoft WebView2Loader.dll matching the process architecture from the embedded
        /// resource into a user cache folder (versioned by content hash, written atomically so concurrent
        /// processes never observe a partial file). Returns the folder to hand to
        /// <see cref="CoreWebView2Environment.SetLoaderDllFolderPath"/>
        /// </summary>
        private static string ExtractLoaderDll()
        {
            var arch = Environment.Is64BitProcess ? "x64" : "x86";
            var resourceName = "WebView2Loader." + arch + ".dll";

            byte[] content;
            using (var stream = typeof(WebView2Engine).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new InvalidOperationException("Embedded resource " + resourceName + " is missing from ui.dll");

                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    content = memory.ToArray();
                }
            }

            var hash = ComputeHash(content);
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Pelbedex", "Slice", "WebView2Loader", arch + "-" + hash.Substring(0, 16));
            var target = Path.Combine(folder, "WebView2Loader.dll");

            if (File.Exists(target) && ComputeHash(File.ReadAllBytes(target)) == hash)
                return folder;

            Directory.CreateDirectory(folder);

            // Write to a per-process temporary file, then move it into place
            var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, content);
            try
            {
                if (File.Exists(target))
                    File.Delete(target);

                File.Move(temporary, target);
            }
            catch (IOException) when (File.Exists(target) && ComputeHash(File.ReadAllBytes(target)) == hash)
            {
                // Another process extracted the same valid DLL concurrently
            }
            finally
            {
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }

            return folder;
        }

        private static string ComputeHash(byte[] content)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Gets whether a Microsoft Edge WebView2 runtime is installed
        /// </summary>
        internal static bool IsRuntimeAvailable(out string version)
        {
            version = null;
            EnsureLoaderDllAvailable();
            try
            {
                version = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                return !string.IsNullOrEmpty(version);
            }
            catch (Exception exception)
            {
                _logger.Warn(exception, "WebView2 runtime not detected");
                return false;
            }
        }

        /// <summary>
        /// Gets (and creates on first use) the shared WebView2 environment.
        /// A failed environment creation is not cached: the next call retries
        /// </summary>
        internal static Task<CoreWebView2Environment> GetEnvironmentAsync(string appDataPath)
        {
            lock (_lock)
            {
                if (_environmentTask == null)
                {
                    EnsureLoaderDllAvailable();
                    var options = BuildEnvironmentOptions();
                    var userDataFolder = Path.Combine(appDataPath, "wv2");
                    _logger.Info("Creating WebView2 environment (user data folder {0})", userDataFolder);

                    _environmentTask = CreateEnvironmentAsync(userDataFolder, options);

                    // Forget a failed environment so that a later call can retry
                    _environmentTask.ContinueWith(failed =>
                    {
                        lock (_lock)
                        {
                            if (ReferenceEquals(_environmentTask, failed))
                                _environmentTask = null;
                        }

                        _logger.Error(failed.Exception, "WebView2 environment creation failed; the next browser view will retry");
                    }, TaskContinuationOptions.OnlyOnFaulted);
                }

                return _environmentTask;
            }
        }

        /// <summary>
        /// Builds the options of the shared environment: the renderer keeps its web security and
        /// single sign-on with the operating system's primary account is allowed
        /// </summary>
        internal static CoreWebView2EnvironmentOptions BuildEnvironmentOptions()
        {
            return new CoreWebView2EnvironmentOptions
            {
                // Use the user's operating system primary account for single sign-on
                AllowSingleSignOnUsingOSPrimaryAccount = true
            };
        }

        /// <summary>
        /// Schedules a clear of the HTTP cache for the next browser initialization
        /// </summary>
        internal static void RequestCacheClear()
        {
            lock (_lock)
            {
                _cacheClearPending = true;
                _cacheClearTask = null;
            }

            _logger.Info("WebView2 HTTP cache clear scheduled for next browser initialization");
        }

        /// <summary>
        /// Clears the HTTP cache when a clear has been requested; all callers share the same clear
        /// </summary>
        internal static Task ClearPendingCacheAsync(CoreWebView2 core)
        {
            lock (_lock)
            {
                if (!_cacheClearPending)
                    return Task.FromResult(true);

                if (_cacheClearTask == null)
                    _cacheClearTask = ClearCacheAsync(core);

                return _cacheClearTask;
            }
        }

        private static async Task ClearCacheAsync(CoreWebView2 core)
        {
            try
            {
                await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache);
                lock (_lock)
                {
                    _cacheClearPending = false;
                }

                _logger.Info("WebView2 HTTP cache cleared (new Arc version)");
            }
            catch (Exception exception)
            {
                _logger.Warn(exception, "Unable to clear the WebView2 HTTP cache; continuing with the existing cache");
            }
        }

        private static async Task<CoreWebView2Environment> CreateEnvironmentAsync(string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
            LogRuntimeVersion(environment.BrowserVersionString);
            return environment;
        }

        private static void LogRuntimeVersion(string version)
        {
            _logger.Info("WebView2 runtime version: {0}", version);
            try
            {
                if (int.Parse(version.Split('.')[0]) < 98)
                {
                    _logger.Error("WebView2 runtime {0} is older than 98: Set-Cookie headers are not visible, so TM1 login detection and formula authentication will not work; update the WebView2 runtime", version);
                }
            }
            catch (Exception exception)
            {
                _logger.Warn(exception, "Unable to parse WebView2 runtime version '{0}'", version);
            }
        }
    }
}
