/*
 * Supplies secret-free SSO diagnostics. SSODiagnostics masks single-use query values and strips
 * authentication tokens before anything is logged. Its identity, proxy and Kerberos logging each
 * run on a thread-pool task and catch their own exceptions, so a slow lookup or a failing klist
 * only produces a log line.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// Secret-free diagnostics around the SSO browser windows. URLs are logged only after their
    /// single-use secret query values are masked, and auth header tokens are never logged.
    ///
    /// The logging methods run off the UI thread and catch their own exceptions, so diagnostics
    /// can never stall or break the SSO flow.
    /// </summary>
    internal static class SSODiagnostics
    {
        /// <summary>
        /// Mask the known single-use secrets (SSO completion tokens) that can arrive as query values.
        /// Applied to any URL before it appears in a log; matching query parameters only, so
        /// ordinary URLs pass through unchanged.
        /// </summary>
        internal static string RedactUrl(string url)
        {
            // Null or empty input comes back unchanged, so callers can pass event URLs without
            // checking them first.
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }

            // Keeps the parameter name and its separator (group 1) and replaces the value up to
            // the next &, # or whitespace, so ?code=abc&state=1 becomes ?code=<redacted>&state=1.
            // Names match regardless of case, but only after a ?, & or #.
            return SecretQueryPattern.Replace(url, "$1<redacted>");
        }

        /// <summary>
        /// Which authentication schemes the server offered, tokens stripped.
        /// </summary>
        internal static string AuthSchemes(string headerValue)
        {
            // Null, empty or blank headers give an empty string instead of an exception.
            if (string.IsNullOrWhiteSpace(headerValue))
            {
                return "";
            }

            // Each comma-separated challenge is trimmed and cut at its first space, which keeps
            // only the scheme name. Empty pieces from stray commas are dropped.
            var schemes = headerValue.Split(',')
                .Select(part => part.Trim().Split(' ')[0])
                .Where(part => part.Length > 0);
            var result = string.Join(",", schemes);

            // The token marker is added whenever the trimmed header contains any space: Negotiate
            // abc gives Negotiate <token>, while a bare NTLM gives NTLM.
            return headerValue.Trim().Contains(" ") ? result + " <token>" : result;
        }

        /// <summary>
        /// The Windows identity: user domain, machine and network domain. The network domain lookup
        /// can block, so it runs off the UI thread and any failure logs as an unavailable marker.
        /// </summary>
        internal static void LogWindowsIdentity()
        {
            // The task is queued and not awaited, so the caller returns at once and the log line
            // appears later.
            Task.Run(() =>
            {
                try
                {
                    string dnsDomain;
                    // The inner catch puts the error text in place of the network domain, so the
                    // other identity values are still logged when the lookup fails.
                    try
                    {
                        dnsDomain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                    }
                    catch (Exception ex)
                    {
                        dnsDomain = "<unavailable: " + ex.Message + ">";
                    }

                    // An empty network domain is reported as not domain joined or offline instead
                    // of as a blank value.
                    _logger.Info(
                        "Windows identity: user domain {0}, machine {1}, network domain {2}, interactive session {3}",
                        Environment.UserDomainName,
                        Environment.MachineName,
                        string.IsNullOrEmpty(dnsDomain) ? "<none - not domain joined or offline>" : dnsDomain,
                        Environment.UserInteractive);
                }
                catch (Exception ex)
                {
                    // The outer catch covers the logging call itself, so no exception escapes the
                    // unobserved task.
                    _logger.Warn(ex, "Unable to log the Windows identity");
                }
            });
        }

        /// <summary>
        /// Which proxy the system settings would use for the given URL ("direct" when none).
        /// </summary>
        internal static void LogSystemProxy(string url)
        {
            Task.Run(() =>
            {
                string answer;
                try
                {
                    // A null or relative URL throws here and is logged as unknown, with the
                    // exception message.
                    var target = new Uri(url);
                    var proxy = System.Net.WebRequest.GetSystemWebProxy();

                    // A missing proxy or a bypassed target counts as direct.
                    if (proxy == null || proxy.IsBypassed(target))
                    {
                        answer = "direct";
                    }
                    else
                    {
                        var resolved = proxy.GetProxy(target);
                        // GetProxy returns the target itself when no proxy applies, so an equal
                        // result also counts as direct; any other result is logged as the proxy
                        // address.
                        answer = resolved == null || resolved == target ? "direct" : resolved.ToString();
                    }
                }
                catch (Exception ex)
                {
                    answer = "<unknown: " + ex.Message + ">";
                }

                // The URL goes through RedactUrl because callers may pass an address that carries
                // a single-use value.
                _logger.Info("SSO window: system proxy for {0}: {1}", RedactUrl(url), answer);
            });
        }

        /// <summary>
        /// Logs the cached Kerberos tickets (server and KDC per ticket) as reported by klist.
        /// Never logs ticket values.
        /// </summary>
        internal static void LogKerberosTicketCache(string reason)
        {
            // Runs on the thread pool and is not awaited. The reason argument only labels the log
            // lines, so entries from different points in the flow can be told apart.
            Task.Run(() =>
            {
                RunKlist(reason);
            });
        }

        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        // Query parameters whose values are single-use secrets.
        // Both query and fragment (implicit token) carriers are masked.
        private static readonly string[] SecretQueryParameters = { "cam_passport", "CAMPassport", "code", "access_token", "id_token", "refresh_token" };

        /// <summary>
        /// Built once from SecretQueryParameters by escaping each name and joining them into one
        /// alternation, so adding a name to the array is enough to mask it.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SecretQueryPattern = new System.Text.RegularExpressions.Regex(
            @"([?&#](?:" + string.Join("|", SecretQueryParameters.Select(System.Text.RegularExpressions.Regex.Escape)) + @")=)[^&#\s]*",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Lines are trimmed before matching, so the ^ anchor sees each klist line without its
        /// indentation.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex KlistServerPattern = new System.Text.RegularExpressions.Regex(
            @"^Server:\s*(.+)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        // klist prints the KDC that issued the ticket on the "Kdc Called" line.
        private static readonly System.Text.RegularExpressions.Regex KlistKdcPattern = new System.Text.RegularExpressions.Regex(
            @"^Kdc Called:\s*(.+)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Runs klist and logs "server (KDC kdc)" for every cached ticket.
        /// </summary>
        private static void RunKlist(string reason)
        {
            try
            {
                // Shell execution has to be off for output redirection to work, and CreateNoWindow
                // keeps a console window from flashing up.
                var info = new ProcessStartInfo("klist.exe")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };

                string output;
                int exitCode;
                using (var process = Process.Start(info))
                {
                    // Reading starts before the wait so that a large output cannot fill the pipe
                    // and leave klist blocked while this thread waits for it to exit.
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    // After 5000 ms klist is killed, a warning is logged and nothing is parsed. A
                    // failing Kill is ignored because the process may have exited in the meantime.
                    if (!process.WaitForExit(5000))
                    {
                        try { process.Kill(); } catch (Exception) { }
                        _logger.Warn("Kerberos ticket cache ({0}): klist did not finish within 5 s", reason);
                        return;
                    }

                    // After a normal exit the pending read finishes, and Result returns the whole
                    // output.
                    output = outputTask.Result ?? "";
                    exitCode = process.ExitCode;
                }

                // Trimming removes the carriage returns left over from Windows line endings, and
                // blank lines are dropped before parsing.
                var lines = output.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToList();

                // One ticket block is a "Server:" line followed by its "Kdc Called:" line.
                var tickets = new System.Collections.Generic.List<string>();
                // Holds a Server value until its Kdc Called line arrives. Server: a followed by
                // Kdc Called: k gives the entry a (KDC k). A Server line followed directly by
                // another Server line is added on its own as a.
                string pendingServer = null;
                foreach (var line in lines)
                {
                    if (KlistServerPattern.Match(line) is var serverMatch && serverMatch.Success)
                    {
                        if (pendingServer != null)
                        {
                            tickets.Add(pendingServer);
                        }

                        pendingServer = serverMatch.Groups[1].Value.Trim();
                    }
                    else if (KlistKdcPattern.Match(line) is var kdcMatch && kdcMatch.Success && pendingServer != null)
                    {
                        // A Kdc Called line with no pending server never matches this branch, so
                        // it is ignored.
                        tickets.Add(pendingServer + " (KDC " + kdcMatch.Groups[1].Value.Trim() + ")");
                        pendingServer = null;
                    }
                }

                // A server still pending after the last line had no KDC line, so it is added
                // without one.
                if (pendingServer != null)
                {
                    tickets.Add(pendingServer);
                }

                if (tickets.Count > 0)
                {
                    _logger.Info("Kerberos ticket cache ({0}): {1} ticket(s): {2}", reason, tickets.Count, string.Join("; ", tickets));
                }
                else
                {
                    // When nothing matched, the exit code and line count are logged instead, so an
                    // empty cache can be told apart from a klist that printed nothing usable.
                    _logger.Info("Kerberos ticket cache ({0}): no tickets recognized (klist exit {1}, {2} output line(s))", reason, exitCode, lines.Count);
                }
            }
            catch (Exception ex)
            {
                // Any failure to start or read klist ends as a warning instead of an exception on
                // the thread pool.
                _logger.Warn(ex, "Kerberos ticket cache ({0}): unable to run klist", reason);
            }
        }
    }
}
