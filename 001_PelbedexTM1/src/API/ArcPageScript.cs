/*
 * Builds JavaScript text for the embedded page that runs a function with the page's AngularJS
 * injector and returns the outcome through polling. The caller creates an id with NewCallId,
 * evaluates Start, then evaluates Take repeatedly until it returns a JSON string. Forget discards
 * a call the caller stops waiting for. All three scripts share a per-window object keyed by call
 * id, and each outcome is removed once it is read.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

// Scripts evaluated inside the Server Explorer page. A named request runs on the page's AngularJS
// digest and parks its outcome in a window property the tool reads back. A call that is abandoned
// before it settles is marked, so its late result is discarded instead of parked.
namespace Pelbedex.TM1.API
{
    public static class ArcPageScript
    {
        private const string Calls = "window.__sliceAssistantCalls";

        /// <summary>
        /// Exactly 32 lowercase hex digits, the form NewCallId produces. Ids are spliced into
        /// quoted script text, so this check limits them to hex digits and keeps them apart from
        /// the "abandoned" key in the same object.
        /// </summary>
        private static readonly Regex CallIdPattern = new Regex(@"^[0-9a-f]{32}$", RegexOptions.Compiled);

        // Strings crossing into the page's script are quoted, never concatenated.
        private static readonly JsonSerializerSettings LiteralSettings = new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii };

        // A 32-hex-digit identifier for a named request.
        public static string NewCallId()
        {
            return Guid.NewGuid().ToString("N");
        }

        // The script's form of a value, as JSON.
        public static string Literal(object value)
        {
            return JsonConvert.SerializeObject(value, LiteralSettings);
        }

        // Starts the named request. The function (a `function (injector) {...}` expression) receives the
        // application injector, runs inside $evalAsync() and may return a value or a promise to await;
        // the parked outcome is `{ok, result|error}`. Every setup failure is reported the same way
        // rather than thrown into the page.
        public static string Start(string callId, string function)
        {
            CheckCallId(callId);

            // The function text is inserted verbatim, so it must be a complete expression; values
            // it needs should be embedded through Literal.
            if (String.IsNullOrWhiteSpace(function)) throw new ArgumentException("A page function is required.", "function");

            // The script returns true as soon as the work is queued, and the outcome only appears
            // later for Take. settle ignores a call marked abandoned and clears that mark, and
            // stores an undefined result as null. A result JSON.stringify cannot serialise, such
            // as a cyclic object, is recorded as an error. A missing injector settles false at
            // once.
            return "(function () {\n" +
                "  var calls = window.__sliceAssistantCalls = window.__sliceAssistantCalls || {};\n" +
                "  var id = '" + callId + "';\n" +
                "  function describe(error) {\n" +
                "    if (error === undefined || error === null) return 'Unknown error';\n" +
                "    if (typeof error === 'string') return error;\n" +
                "    if (error.message) return String(error.message);\n" +
                "    try { return JSON.stringify(error); } catch (e) { return String(error); }\n" +
                "  }\n" +
                "  function settle(ok, value) {\n" +
                "    if (calls.abandoned && calls.abandoned[id]) { delete calls.abandoned[id]; return; }\n" +
                "    try {\n" +
                "      calls[id] = JSON.stringify(ok ? { ok: true, result: value === undefined ? null : value } : { ok: false, error: describe(value) });\n" +
                "    } catch (e) {\n" +
                "      calls[id] = JSON.stringify({ ok: false, error: 'The result could not be read: ' + describe(e) });\n" +
                "    }\n" +
                "  }\n" +
                "  try {\n" +
                "    var wrapper = document.getElementById('wrapper');\n" +
                "    var injector = window.angular && wrapper ? window.angular.element(wrapper).injector() : null;\n" +
                "    if (!injector) { settle(false, 'Arc has not finished loading in the Server Explorer.'); return true; }\n" +
                "    injector.get('$rootScope').$evalAsync(function () {\n" +
                "      try {\n" +
                "        Promise.resolve((" + function + ")(injector)).then(function (value) { settle(true, value); }, function (error) { settle(false, error); });\n" +
                "      } catch (e) { settle(false, e); }\n" +
                "    });\n" +
                "  } catch (e) { settle(false, e); }\n" +
                "  return true;\n" +
                "})()";
        }

        // Returns the parked outcome and removes it, or null while the call is still in flight.
        public static string Take(string callId)
        {
            CheckCallId(callId);

            // Returns null both while the call is pending and for an id that was never started. A
            // parked outcome is deleted as it is read, so a second Take also returns null.
            return "(function () {\n" +
                "  var calls = window.__sliceAssistantCalls;\n" +
                "  var id = '" + callId + "';\n" +
                "  if (!calls || !Object.prototype.hasOwnProperty.call(calls, id)) return null;\n" +
                "  var result = calls[id];\n" +
                "  delete calls[id];\n" +
                "  return result;\n" +
                "})()";
        }

        // Discards a call the reader is abandoning: removes a parked outcome, or marks the call
        // abandoned so its late result is dropped when it settles.
        public static string Forget(string callId)
        {
            CheckCallId(callId);

            // If the outcome is already parked, it is deleted; otherwise the id is marked so that
            // settle drops the late result and removes the mark.
            return "(function () {\n" +
                "  var calls = window.__sliceAssistantCalls = window.__sliceAssistantCalls || {};\n" +
                "  var id = '" + callId + "';\n" +
                "  if (Object.prototype.hasOwnProperty.call(calls, id)) { delete calls[id]; return true; }\n" +
                "  calls.abandoned = calls.abandoned || {};\n" +
                "  calls.abandoned[id] = true;\n" +
                "  return true;\n" +
                "})()";
        }

        private static void CheckCallId(string callId)
        {
            // A null id, or any id not matching the pattern, throws ArgumentException before any
            // script text is built.
            if (callId == null || !CallIdPattern.IsMatch(callId)) throw new ArgumentException("Invalid call id.", "callId");
        }
    }
}
