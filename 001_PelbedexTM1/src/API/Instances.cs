/*
 * Loads and keeps the process-wide set of planning-server instances, keyed by instance name with
 * case ignored. Load reads the admin service's settings, flattens and filters the admin hosts,
 * optionally adds monitoring-service connections and strips hidden connections. It then posts the
 * adjusted settings back to get the instance list and rebuilds Current from that list. Instances
 * that disappear are parked in a removed cache, so their authorization header and cookies can be
 * restored if they return with the same ID; instances that stay keep their existing object and
 * reload their cubes. The static helpers all read Current, so they see whatever the last Load left
 * there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RestSharp;
using Newtonsoft.Json;
using NLog;
using Newtonsoft.Json.Converters;

namespace Pelbedex.TM1.API
{
    public class Instances : Dictionary<string, Instance>
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        public static string ArcVersion;

        /// <summary>
        /// OrdinalIgnoreCase makes ContainsKey and indexing ignore case, so "Sales" and "sales" are
        /// one key, and the second of them counts as a duplicate in Load.
        /// </summary>
        public Instances() : base(StringComparer.OrdinalIgnoreCase)
        {

        }

        /// <summary>
        /// Every Load that reaches the rebuild step replaces this with a new collection; a caller
        /// holding the old reference keeps the old contents.
        /// </summary>
        private static Instances _current = new Instances();

        /// <summary>
        /// Holds instances that vanished from the admin service's answer, with their login state,
        /// until a full refresh starts a new cache.
        /// </summary>
        private static Instances _removedInstances = new Instances();

        public static Instances Current { get { return _current; } }

        /// <summary>
        /// Gives the same Settings object to every instance in Current; if an exception occurs it
        /// is logged and the loop stops there.
        /// </summary>
        public static void UpdateSettings(Settings settings)
        {
            try
            {
                foreach(KeyValuePair<string, Instance> nextInstance in _current)
                {
                    nextInstance.Value.Settings = settings;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not update settings on instances");
            }
        }

        /// <summary>
        /// Blocks on each HTTP call and never throws. Any failure is logged and _current is
        /// returned as it stands: the previous collection if the error happens before the rebuild,
        /// a partly filled one if after. fullRefresh drops both reuse and the removed cache, so
        /// every instance comes back as a new object with no restored credentials.
        /// </summary>
        public static Instances Load(string arcUrl, Settings settings, Action<Instance> loginHandler, UI.ArcUserPreferences userPref, bool fullRefresh)
        {
            _logger.Debug("Loading instances from {0}, full refresh: {1}", arcUrl, fullRefresh);

            try
            {
                RestClient client = new RestClient(arcUrl);

                _logger.Debug("RestClient created for {0}", arcUrl);

                // Create request
                string settingsRequest = @"_api/settings?audience=slice";

                _logger.Debug("Requesting settings from Arc API: {0}", settingsRequest);

                RestRequest request = new RestRequest(settingsRequest);

                // .Result waits synchronously for the response; the success flag is checked next.
                IRestResponse response = client.ExecuteAsync(request).Result;

                _logger.Debug("Settings response received from {0}: status {1}, successful: {2}", arcUrl, response.StatusCode, response.IsSuccessful);

                if (!response.IsSuccessful)
                {
                    string message = "Error retrieving settings response from Arc.";

                    _logger.Error("Settings request to {0} failed with status {1}: {2}", arcUrl, response.StatusCode, response.ErrorMessage);

                    throw new ApplicationException(message, response.ErrorException);
                }

                _logger.Debug("Deserializing settings response, content length {0}", response.Content?.Length ?? 0);

                ArcSettings responseSettings = JsonConvert.DeserializeObject<ArcSettings>(response.Content);

                ArcVersion = responseSettings.Version;

                _logger.Info("Arc version {0} at {1}, detailed Slice context info: {2}", ArcVersion, arcUrl, responseSettings.DetailedSliceContextInfo);

                // Stored globally for the workbook side, apart from any single instance.
                Instance.ExcelInfo.DetailedSliceContextInfo = responseSettings.DetailedSliceContextInfo;

                // AdminHosts arrives as untyped objects; only strings and AdminHost objects are
                // copied into this flat URL list, anything else is skipped. The hidden-host filter
                // and the later POST both work on this list.
                responseSettings.AdminHosts2 = new List<string>();

                _logger.Debug("Processing {0} admin hosts", responseSettings.AdminHosts?.Count ?? 0);

                foreach (object host in responseSettings.AdminHosts ?? new List<object>())
                {
                    if (host is string)
                    {
                        string adminHost = host.ToString();
                        responseSettings.AdminHosts2.Add(adminHost);

                        _logger.Trace("Added admin host (string): {0}", adminHost);
                    }
                    else if (host is UI.AdminHost)
                    {
                        UI.AdminHost adminHostObject = (UI.AdminHost)host;

                        responseSettings.AdminHosts2.Add(adminHostObject.URL);

                        _logger.Trace("Added admin host (object): {0}", adminHostObject.URL);
                    }
                }

                _logger.Debug("Processed {0} admin hosts", responseSettings.AdminHosts2.Count);

                if (userPref != null)
                {
                    _logger.Debug("User preferences found, processing hidden admin hosts and connections");

                    if(userPref.HiddenAdminHosts != null)
                    {
                        _logger.Debug("Processing {0} hidden admin hosts", userPref.HiddenAdminHosts.Count);

                        foreach(KeyValuePair<string, bool> hiddenAdminHost in userPref.HiddenAdminHosts)
                        {
                            // A host is hidden only when its flag is true; RemoveAll uses exact,
                            // case-sensitive equality, so a key that differs in case or by a
                            // trailing slash removes nothing.
                            if(hiddenAdminHost.Value && responseSettings.AdminHosts2 != null)
                            {
                                int remove = responseSettings.AdminHosts2.RemoveAll(x => x == hiddenAdminHost.Key);

                                _logger.Trace("Removed hidden admin host {0}, {1} removed", hiddenAdminHost.Key, remove);

                            }
                        }
                    }

                    // Monitoring-service connections are gathered before the hidden-connection
                    // filter below, so hidden URLs are removed from them as well.
                    if (responseSettings.UsePulseInstances && !String.IsNullOrEmpty(responseSettings.PulseURL) && !String.IsNullOrEmpty(userPref.ServerGroupName))
                    {
                        _logger.Debug("Fetching Pulse connections from {0} for server group {1}", responseSettings.PulseURL, userPref.ServerGroupName);

                        string pulseRequest = @"_pulse/api/setting/?include-connection-url=true";

                        RestRequest requestPulse = new RestRequest(pulseRequest);

                        // Sent through the same client, so the request goes to the admin service's
                        // base URL; the separate URL setting only has to be non-empty.
                        IRestResponse responsePulse = client.ExecuteAsync(requestPulse).Result;

                        _logger.Debug("Pulse settings response received: status {0}, successful: {1}", responsePulse.StatusCode, responsePulse.IsSuccessful);

                        // A failure here aborts the whole load through the outer catch, so no
                        // instance list is requested at all.
                        if (!responsePulse.IsSuccessful)
                        {
                            string message = "Error retrieving connections from Pulse";

                            _logger.Error("Pulse settings request via {0} failed with status {1}: {2}", arcUrl, responsePulse.StatusCode, responsePulse.ErrorMessage);

                            throw new ApplicationException(message, responsePulse.ErrorException);
                        }

                        _logger.Debug("Deserializing Pulse settings, content length {0}", responsePulse.Content?.Length ?? 0);

                        Pelbedex.TM1.Pulse.PulseSettings[] allPulseSettings = JsonConvert.DeserializeObject<Pelbedex.TM1.Pulse.PulseSettings[]>(responsePulse.Content);

                        _logger.Debug("Received {0} Pulse settings", allPulseSettings != null ? allPulseSettings.Length : 0);

                        // Takes the first settings entry whose server name equals the group name
                        // exactly; with no match nothing is added and loading continues.
                        Pelbedex.TM1.Pulse.PulseSettings selectedPulseSettings = allPulseSettings.Where(x => x.ServerName == userPref.ServerGroupName).FirstOrDefault();

                        if(selectedPulseSettings != null)
                        {
                            _logger.Debug("Found Pulse settings for server group {0} with {1} services", userPref.ServerGroupName, selectedPulseSettings.Services != null ? selectedPulseSettings.Services.Length : 0);

                            // Starts a new list, so any connections the settings response carried
                            // in this property are replaced.
                            responseSettings.PulseConnections = new List<Connection>();

                            foreach (Pelbedex.TM1.Pulse.PulseServiceSettings nextService in selectedPulseSettings.Services ?? new Pelbedex.TM1.Pulse.PulseServiceSettings[0])
                            {
                                Pelbedex.TM1.Pulse.Connection connectionPulse = Pelbedex.TM1.Pulse.PulseService.GetConnectionFromPulseServiceSettings(nextService);

                                Connection connectionNew = new Connection();
                                connectionNew.URL = connectionPulse.URL;
                                connectionNew.Name = connectionPulse.Name;
                                // Tags each connection with the server group it came from.
                                connectionNew.PulseEnvironment = selectedPulseSettings.ServerName;

                                responseSettings.PulseConnections.Add(connectionNew);

                                _logger.Trace("Added Pulse connection {0} ({1})", connectionNew.Name, connectionNew.URL);
                            }

                            _logger.Debug("Added {0} Pulse connections", responseSettings.PulseConnections.Count);
                        }
                        else
                        {
                            _logger.Warn("No Pulse settings found for server group {0}", userPref.ServerGroupName);
                        }
                    }

                    if (userPref.HiddenConnections != null)
                    {
                        _logger.Debug("Processing {0} hidden connections", userPref.HiddenConnections.Count);

                        foreach (KeyValuePair<string, bool> hiddenConnection in userPref.HiddenConnections)
                        {
                            // Hidden connections are matched by exact URL in both the regular and
                            // the monitoring lists; a false flag leaves the connection in place.
                            if (hiddenConnection.Value && responseSettings.Connections != null)
                            {
                                int remove = responseSettings.Connections.RemoveAll(x => x.URL == hiddenConnection.Key);

                                _logger.Trace("Removed hidden connection {0} from connections, {1} removed", hiddenConnection.Key, remove);

                            }

                            if (hiddenConnection.Value && responseSettings.PulseConnections != null)
                            {
                                int remove = responseSettings.PulseConnections.RemoveAll(x => x.URL == hiddenConnection.Key);

                                _logger.Trace("Removed hidden connection {0} from Pulse connections, {1} removed", hiddenConnection.Key, remove);

                            }
                        }
                    }

                    // The group name reaches the server inside the settings posted below.
                    responseSettings.ServerGroupName = userPref.ServerGroupName;

                    _logger.Debug("Attached server group {0} to settings", userPref.ServerGroupName);
                }
                else
                {
                    _logger.Debug("No user preferences provided");
                }

                // Create request
                string instancesRequest = @"_api/instances";

                _logger.Debug("Requesting instances from {0} (_api/instances)", arcUrl);

                RestRequest requestInstances = new RestRequest(instancesRequest, Method.POST);

                // The whole adjusted settings object is the request body, so the server builds the
                // instance list from what is left after hiding and additions.
                string jsonBody = JsonConvert.SerializeObject(responseSettings);

                _logger.Debug("Instances request payload length {0}", jsonBody?.Length ?? 0);

                requestInstances.AddParameter("application/json", jsonBody, ParameterType.RequestBody);

                IRestResponse responseInstances = client.ExecuteAsync(requestInstances).Result;

                _logger.Debug("Instances response received: status {0}, successful: {1}", responseInstances.StatusCode, responseInstances.IsSuccessful);

                if (!responseInstances.IsSuccessful)
                {
                    string message = "Error retrieving instances response from Arc.";

                    _logger.Error("Instances request to {0} failed with status {1}: {2}", arcUrl, responseInstances.StatusCode, responseInstances.ErrorMessage);

                    throw new ApplicationException(message, responseInstances.ErrorException);
                }

                _logger.Debug("Deserializing instances response, content length {0}", responseInstances.Content?.Length ?? 0);

                // System.Version compares component by component, so "2.10" counts as later than
                // "2.4" (10 > 4) and uses the wrapped format; a version string it cannot parse
                // throws and ends the load.
                System.Version arcVersion = new System.Version(responseSettings.Version);
                System.Version arcVersionFrom = new System.Version("2.4");

                _logger.Debug("Comparing Arc version {0} with 2.4", arcVersion);

                //Compare if the Arc response is 2.4 or later
                //From 2.4 on the response includes the key Instances with a list of instances
                List<Instance> arcInstances = new List<Instance>();

                // 2.4 and later wrap the list in an object with Instances and Errors; earlier
                // versions return a bare array.
                if (arcVersion.CompareTo(arcVersionFrom) >= 0)
                {
                    arcInstances = JsonConvert.DeserializeObject<InstancesResponse>(responseInstances.Content).Instances;

                    _logger.Debug("Deserialized {0} instances using InstancesResponse (Arc 2.4 or later)", arcInstances?.Count ?? 0);
                }
                else
                {
                    arcInstances = JsonConvert.DeserializeObject<List<Instance>>(responseInstances.Content);

                    _logger.Debug("Deserialized {0} instances using List<Instance> (Arc earlier than 2.4)", arcInstances?.Count ?? 0);
                }

                Instances retrievedInstances = new Instances();

                // On incremental refresh retrievedInstances is the very object held in _current,
                // so the removals below change the live collection until _current is replaced
                // further down.
                if (fullRefresh)
                {
                    _logger.Debug("Full refresh: creating new instances collection");

                    retrievedInstances = new Instances();

                    _removedInstances = new Instances();
                }
                else
                {
                    _logger.Debug("Incremental refresh: using {0} current instances", Current?.Count ?? 0);

                    retrievedInstances = Current;
                }

                if (retrievedInstances != null)
                {
                    _logger.Debug("Processing existing instances to check for removed instances");

                    //ToList() avoids changing the collection while iterating through it
                    foreach (var instance in retrievedInstances.ToList())
                    {
                        // Disappearance is judged by ID while reuse below is judged by name: an
                        // instance renamed on the server keeps its ID, so it is not parked in the
                        // removed cache and comes back as a new object under its new name.
                        if (!arcInstances.Any(x => x.ID == instance.Value.ID))
                        {
                            _logger.Debug("Instance {0} (ID {1}) no longer returned by Arc", instance.Key, instance.Value.ID);

                            //remember the removed instance
                            if (_removedInstances.ContainsKey(instance.Key))
                            {
                                _removedInstances[instance.Key] = instance.Value;

                                _logger.Trace("Updated removed instance {0} in cache", instance.Key);
                            }
                            else
                            {
                                _removedInstances.Add(instance.Key, instance.Value);

                                _logger.Trace("Added removed instance {0} to cache", instance.Key);
                            }

                            //Attempt to actually remove the instance since it is no longer returned by Arc
                            retrievedInstances.Remove(instance.Key);

                            _logger.Trace("Removed instance {0} from current collection", instance.Key);
                        }
                    }
                }

                // Only name and value are copied from each response cookie; domain, path and
                // expiry are not carried over.
                List<System.Net.Cookie> cookies = new List<System.Net.Cookie>();

                _logger.Trace("Extracting {0} cookie(s) from instances response", responseInstances.Cookies?.Count ?? 0);

                foreach (RestSharp.RestResponseCookie nextCookie in responseInstances.Cookies)
                {
                    System.Net.Cookie cookie = new System.Net.Cookie(nextCookie.Name, nextCookie.Value);
                    cookies.Add(cookie);

                    _logger.Trace("Added cookie {0}", nextCookie.Name);
                }

                // _current starts empty and is filled only from this response, so names absent
                // from it drop out of Current in both refresh modes.
                _current = new Instances();

                _logger.Debug("Processing {0} instances from Arc response", arcInstances.Count);

                // Add each instance to the returned list
                foreach (Instance instance in arcInstances)
                {
                    _logger.Trace("Processing instance {0} (ID {1})", instance.Name, instance.ID);

                    instance.BaseUrl = arcUrl;
                    instance.Settings = settings;
                    // Base URL, settings and cookies go onto the freshly deserialized object,
                    // which is stored only when its name is new; a reused instance keeps its own.
                    instance.SetCookies(cookies);

                    if (retrievedInstances != null && retrievedInstances.ContainsKey(instance.Name))
                    {
                        _logger.Trace("Instance {0} already known", instance.Name);

                        //We take the original instance as we have the cubes from the last login
                        if (!_current.ContainsKey(instance.Name))
                        {
                            Instance originalInstance = retrievedInstances[instance.Name];

                            _current.Add(originalInstance.Name, originalInstance);

                            _logger.Trace("Added existing instance {0} to current", originalInstance.Name);

                            // Both caches are cleared before reloading, so cubes and attributes
                            // come fresh from the server while the login state is kept.
                            originalInstance.ClearCubesCache();

                            originalInstance.ClearDimensionHierarchyAttributesCache();

                            _logger.Trace("Cleared caches for instance {0}", originalInstance.Name);

                            try
                            {
                                _logger.Debug("Loading cubes for instance {0}", originalInstance.Name);

                                // Wait wraps failures in AggregateException; the catch unwraps one
                                // level to tell an unauthorized response, logged as a warning,
                                // from other errors. In both cases the instance stays in Current.
                                originalInstance.LoadCubes().Wait();

                                _logger.Debug("Cubes loaded for instance {0}", originalInstance.Name);

                            }
                            catch (Exception ex)
                            {
                                APIException apiEx = (ex is AggregateException ? ex.InnerException : ex) as APIException;

                                if (apiEx != null && apiEx.IsUnauthorized)
                                {
                                    _logger.Warn("Cubes not loaded for {0}: not logged in ({1})", instance.Name, apiEx.StatusCode);
                                }
                                else
                                {
                                    _logger.Error(ex, "Could not refresh the list of cubes for {0}", instance.Name);
                                }
                            }
                        }
                        else
                        {
                            _logger.Warn("Instance {0} is listed more than once, the duplicate is ignored. Disable connections or admin hosts that contain duplicate server names", instance.Name);
                        }

                    }
                    else
                    {
                        _logger.Trace("Instance {0} is new", instance.Name);

                        // A second entry with the same name, case ignored, is skipped and the
                        // first one wins.
                        if (!_current.ContainsKey(instance.Name))
                        {
                            _current.Add(instance.Name, instance);

                            _logger.Trace("Added new instance {0} to current", instance.Name);

                            //Check if Instance was just previously removed/hidden, in that case we need to re-add the cookie and credentials
                            if (_removedInstances.ContainsKey(instance.Name) && _removedInstances[instance.Name].ID == instance.ID)
                            {
                                _logger.Debug("Restoring credentials for re-added instance {0}", instance.Name);

                                // Name and ID must both match, so a different server reusing the
                                // name inherits no credentials.
                                _current[instance.Name].SetArcAuthorizationHeader(_removedInstances[instance.Name].GetArcAuthorizationHeader());
                                _current[instance.Name].RestoreCookies(_removedInstances[instance.Name].GetCookies());

                                _logger.Debug("Credentials restored for instance {0}", instance.Name);
                            }

                            //Attache login handler to each instance;
                            instance.LoginHandler = loginHandler;

                            _logger.Info("Instance {0} loaded from admin host", instance.Name);
                        }
                        else
                        {
                            _logger.Warn("Instance {0} is listed more than once, the duplicate is ignored. Disable connections or admin hosts that contain duplicate server names", instance.Name);
                        }
                    }
                }

                _logger.Info("Instances loaded from {0}: {1} total, {2} logged in", arcUrl, _current.Count, LoggedInCount());
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not load instances from {0}", arcUrl);
            }

            _logger.Debug("Returning {0} current instances", _current?.Count ?? 0);

            return _current;
        }


        //Check if any of the instances are logged in. This is a first indicator if Arc/TM1 is running
        public static bool IsLoggedIn()
        {
            // Stops at the first logged-in instance; an empty collection gives false.
            foreach (KeyValuePair<string, Instance> instance in Current)
            {
                if (instance.Value.IsLoggedIn)
                {
                    return true;
                };
            }

            return false;
        }

        /// <summary>
        /// Takes the instance name from the third '/'-separated piece of the URL fragment, where
        /// the '#' piece is the first. For "#/x/Sales/y" the pieces are "#", "x", "Sales", "y", so
        /// "Sales" is looked up, percent-decoded, with case ignored. Returns null for an unparsable
        /// URL, a fragment with fewer than three pieces, or an unknown name.
        /// </summary>
        public static Instance FromUrl(string url)
        {
            try
            {
                //Retrieving The Instance From clicked URI String from tm1rest
                Uri uri = new Uri(url);

                string[] parts = uri.Fragment.Split('/');

                if (parts.Length > 2)
                {
                    string instance = Uri.UnescapeDataString(parts[2]);

                    if (Current.ContainsKey(instance))
                    {
                        return Current[instance];
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Could not get instance from URL {0}", url);
            }

            return null;
        }

        /// <summary>
        /// Counts the same condition IsLoggedIn tests; Load uses it in its summary log.
        /// </summary>
        public static int LoggedInCount()
        {
            int count = 0;

            foreach (KeyValuePair<string, Instance> instance in Current)
            {
                if (instance.Value.IsLoggedIn)
                {
                    count = count + 1;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns a new list, so later changes to Current do not alter it.
        /// </summary>
        public static List<Instance> GetLoggedInInstances()
        {
            List<Instance> instances = new List<Instance>();

            foreach (KeyValuePair<string, Instance> instance in Current)
            {
                if (instance.Value.IsLoggedIn)
                {
                    instances.Add(instance.Value);
                }
            }

            return instances;
        }

    }
}
