/*
 * Builds and keeps the process-wide set of server instances, keyed by name without regard to case.
 * Load reads settings from arcUrl and filters admin hosts and connections by the user's hidden
 * lists. It can also add connections from the Pulse route, then posts the settings back to get the
 * instance list and reconciles that list with what it already holds. Instances that disappear are
 * parked in a removed cache, so that if they return with the same ID their Arc authorization
 * header and cookies are restored. The static helpers all read Current, so their answers change
 * whenever Load swaps in a new collection.
 */
using Newtonsoft.Json;
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Pelbedex.TM1.API
{
    /// <summary>
    /// A dictionary from instance name to Instance; the static members below manage one shared
    /// collection of this type rather than working on the object they are called through.
    /// </summary>
    public class Instances : Dictionary<string, Instance>
    {
        /// <summary>
        /// Shared logger; Load traces nearly every step at Debug, so most of that tracing only
        /// shows when the Debug level is enabled.
        /// </summary>
        private static NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Version string from the last settings response Load read; it stays null until a Load
        /// gets that far and keeps its new value even if a later step of that Load fails.
        /// </summary>
        public static string ArcVersion;
        /// <summary>
        /// Live collection exposed through Current. Load replaces it with a new Instances object
        /// once the instance list is fetched; in incremental mode entries are also removed from it
        /// in place before that swap.
        /// </summary>
        static Instances _current = new Instances();
        /// <summary>
        /// Instances that vanished from an Arc response, keyed by name. A later Load restores Arc
        /// credentials from here when an instance with the same name and ID comes back; a full
        /// refresh empties it.
        /// </summary>
        private static Instances _removedInstances = new Instances();

        /// <summary>
        /// Ordinal case-insensitive keys mean ContainsKey and indexing treat "Sales" and "SALES" as
        /// one name, which Load relies on when it matches returned instances to held ones and
        /// rejects duplicates.
        /// </summary>
        public Instances() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// Assigns the same Settings object to every instance currently held; any exception is
        /// logged and not rethrown, so a caller cannot tell whether every instance was updated.
        /// </summary>
        public static void UpdateSettings(Settings settings)
        {
            try
            {
                foreach (var instance in _current)
                { instance.Value.Settings = settings; }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to update settings for instances");
            }
        }

        /// <summary>
        /// Runs up to three blocking HTTP calls against arcUrl and returns the resulting
        /// collection. Every failure, including a non-success status, is logged and swallowed. The
        /// return value is then whatever _current holds at that moment: the previous collection if
        /// the error came before the instance list was processed, or a partly filled one if it came
        /// during that step. A returned collection is therefore no proof that the refresh
        /// succeeded.
        /// </summary>
        public static Instances Load(String arcUrl, Settings settings, Action<Instance> loginHandler, Pelbedex.TM1.UI.ArcUserPreferences userPref, bool fullRefresh)
        {
            _logger.Debug("Starting Load instances. ArcUrl: {0}, FullRefresh: {1}", arcUrl, fullRefresh);
            
            try
            {
                // One client serves the settings, Pulse and instances requests, so all three
                // routes are resolved relative to arcUrl.
                var client = new RestClient(arcUrl);
                _logger.Debug("RestClient created for URL: {0}", arcUrl);
                
                const string settingsRoute = "_api/settings?audience=slice";
                _logger.Debug("Requesting settings from Arc API: {0}", settingsRoute);
                var requestSettings = new RestRequest(settingsRoute, Method.GET);
                
                // ExecuteAsync followed by Wait blocks the calling thread until the response
                // arrives; an exception from the task surfaces as an AggregateException and lands
                // in the outer catch.
                var taskSettings = client.ExecuteAsync(requestSettings);
                taskSettings.Wait();
                var responseSettings = taskSettings.Result;

                _logger.Debug("Settings response received. StatusCode: {0}, IsSuccessful: {1}", 
                    responseSettings.StatusCode, responseSettings.IsSuccessful);

                // A non-success status ends the whole load here; the ApplicationException is
                // caught by the outer handler, so nothing is thrown to the caller.
                if (!responseSettings.IsSuccessful)
                {
                    string msg = "Error retrieving settings response from Arc.";
                    _logger.Error("Settings request failed. StatusCode: {0}, ErrorMessage: {1}, ErrorException: {2}", 
                        responseSettings.StatusCode, responseSettings.ErrorMessage, responseSettings.ErrorException?.Message);
                    throw new ApplicationException(msg, responseSettings.ErrorException);
                }

                _logger.Debug("Deserializing settings response. Content length: {0}", responseSettings.Content?.Length ?? 0);
                ArcSettings arcSettings = JsonConvert.DeserializeObject<ArcSettings>(responseSettings.Content);
                ArcVersion = arcSettings.Version;
                
                _logger.Info("Arc Version: {0}, DetailedSliceContextInfo: {1}", ArcVersion, arcSettings.DetailedSliceContextInfo);
                // Stored in a static on Instance.ExcelInfo, so this value is shared by all
                // instances rather than held per instance.
                Instance.ExcelInfo.DetailedSliceContextInfo = arcSettings.DetailedSliceContextInfo;

                // AdminHosts2 is rebuilt from scratch on every load; the settings object that
                // carries it is what gets serialized as the body of the instances request.
                arcSettings.AdminHosts2 = new List<string>();
                _logger.Debug("Processing admin hosts. Count: {0}", arcSettings.AdminHosts?.Count ?? 0);
                
                // Settings with no AdminHosts give an empty list.
                foreach (var item in arcSettings.AdminHosts ?? new List<object>())
                {
                    // An entry is either a plain string, used as is, or an AdminHost, whose URL is
                    // used; entries of any other type are skipped without a log line. Example:
                    // ["h1", AdminHost{URL="h2"}] gives AdminHosts2 = ["h1", "h2"].
                    if (item is string)
                    {
                        string s = item.ToString();
                        arcSettings.AdminHosts2.Add(s);
                        _logger.Debug("Added admin host (string): {0}", s);
                    }
                    else if (item is AdminHost)
                    {
                        AdminHost adminHost = (AdminHost)item;
                        arcSettings.AdminHosts2.Add(adminHost.URL);
                        _logger.Debug("Added admin host (object): {0}", adminHost.URL);
                    }
                }
                
                _logger.Debug("Total admin hosts processed: {0}", arcSettings.AdminHosts2.Count);

                // Without user preferences there is no hiding, no Pulse lookup and no
                // ServerGroupName assignment; the settings are posted back as received apart from
                // the rebuilt AdminHosts2.
                if (userPref != null)
                {
                    _logger.Debug("User preferences found. Processing hidden admin hosts and connections");
                    
                    if (userPref.HiddenAdminHosts != null)
                    {
                        _logger.Debug("Hidden admin hosts count: {0}", userPref.HiddenAdminHosts.Count);
                        foreach (var hiddenAdminHost in userPref.HiddenAdminHosts)
                        {
                            // Only entries whose value is true hide a host. The match is exact and
                            // case-sensitive, and RemoveAll drops every copy, so a host listed
                            // twice disappears entirely. Example: hidden {h1: true, h2: false}
                            // removes h1 and keeps h2.
                            if (hiddenAdminHost.Value == true && arcSettings.AdminHosts2 != null)
                            {
                                var removedCount = arcSettings.AdminHosts2.RemoveAll(x => x == hiddenAdminHost.Key);
                                _logger.Debug("Removed hidden admin host: {0}, Count removed: {1}", hiddenAdminHost.Key, removedCount);
                            }
                        }
                    }

                    // Pulse is queried only when UsePulseInstances is true, PulseURL is non-empty
                    // and the user has chosen a server group; otherwise PulseConnections keeps
                    // whatever the settings response carried.
                    if (arcSettings.UsePulseInstances == true && !string.IsNullOrEmpty(arcSettings.PulseURL) &&
                        !string.IsNullOrEmpty(userPref.ServerGroupName))
                    {
                        _logger.Debug("Fetching Pulse connections. PulseURL: {0}, ServerGroupName: {1}", 
                            arcSettings.PulseURL, userPref.ServerGroupName);
                        
                        // This route is requested under arcUrl through the shared client; PulseURL
                        // is only checked for being non-empty and is not used as the request
                        // address.
                        const string pulseConnectionSettingsRoute = "_pulse/api/setting/?include-connection-url=true";
                        var requestPulseConnectBySetting = new RestRequest(pulseConnectionSettingsRoute, Method.GET);
                        var taskPulseConnectBySettings = client.ExecuteAsync(requestPulseConnectBySetting);
                        taskPulseConnectBySettings.Wait();
                        var responsePulseConnectBySettings = taskPulseConnectBySettings.Result;

                        _logger.Debug("Pulse settings response received. StatusCode: {0}, IsSuccessful: {1}", 
                            responsePulseConnectBySettings.StatusCode, responsePulseConnectBySettings.IsSuccessful);

                        if (!responsePulseConnectBySettings.IsSuccessful)
                        {
                            string msg = "Error retrieving connections from Pulse";
                            _logger.Error("Pulse request failed. StatusCode: {0}, ErrorMessage: {1}, ErrorException: {2}", 
                                responsePulseConnectBySettings.StatusCode, responsePulseConnectBySettings.ErrorMessage, responsePulseConnectBySettings.ErrorException?.Message);
                            throw new ApplicationException(msg, responsePulseConnectBySettings.ErrorException);
                        }

                        _logger.Debug("Deserializing Pulse settings. Content length: {0}", responsePulseConnectBySettings.Content?.Length ?? 0);
                        var pulseSettings =
                            JsonConvert.DeserializeObject<Pulse.PulseSettings[]>(responsePulseConnectBySettings.Content);
                        _logger.Debug("Pulse settings count: {0}", pulseSettings?.Length ?? 0);

                        // The first entry whose ServerName equals the group name exactly
                        // (case-sensitive) is used; later entries with the same name are ignored.
                        var pulseSetting = pulseSettings.Where(x => x.ServerName == userPref.ServerGroupName).FirstOrDefault();
                        if (pulseSetting != null)
                        {
                            _logger.Debug("Found matching Pulse settings for ServerGroupName: {0}, Services count: {1}", 
                                userPref.ServerGroupName, pulseSetting.Services?.Length ?? 0);
                            // A match replaces any PulseConnections from the settings response;
                            // with no match, the warning below is logged and that list is left as
                            // it was.
                            arcSettings.PulseConnections = new List<Connection>();

                            // A matched group with no Services array adds no connection.
                            foreach (var pulseServiceSettings in pulseSetting.Services ?? new Pulse.PulseServiceSettings[0])
                            {
                                // Each service becomes a Connection carrying its URL and Name,
                                // plus the group's ServerName as PulseEnvironment.
                                var pulseConnection = Pulse.PulseService.GetConnectionFromPulseServiceSettings(pulseServiceSettings);
                                var connection = new Connection();
                                connection.URL = pulseConnection.URL;
                                connection.Name = pulseConnection.Name;
                                connection.PulseEnvironment = pulseSetting.ServerName;
                                arcSettings.PulseConnections.Add(connection);
                                _logger.Debug("Added Pulse connection: Name={0}, URL={1}", connection.Name, connection.URL);
                            }
                            _logger.Debug("Total Pulse connections added: {0}", arcSettings.PulseConnections.Count);
                        }
                        else
                        {
                            _logger.Warn("No matching Pulse settings found for ServerGroupName: {0}", userPref.ServerGroupName);
                        }
                    }

                    //Remove the hidden connections from the list
                    if (userPref.HiddenConnections != null)
                    {
                        _logger.Debug("Processing hidden connections. Count: {0}", userPref.HiddenConnections.Count);
                        // This runs after the Pulse step so that a hidden URL is removed from the
                        // freshly built PulseConnections as well as from Connections; matching is
                        // on URL, exact and case-sensitive, and only true entries hide.
                        foreach (var hiddenConnection in userPref.HiddenConnections)
                        {
                            if (hiddenConnection.Value == true && arcSettings.Connections != null)
                            {
                                var removedCount = arcSettings.Connections.RemoveAll(x => x.URL == hiddenConnection.Key);
                                _logger.Debug("Removed hidden connection from Connections: {0}, Count removed: {1}", 
                                    hiddenConnection.Key, removedCount);
                            }
                            if (hiddenConnection.Value == true && arcSettings.PulseConnections != null)
                            {
                                var removedCount = arcSettings.PulseConnections.RemoveAll(x => x.URL == hiddenConnection.Key);
                                _logger.Debug("Removed hidden connection from PulseConnections: {0}, Count removed: {1}", 
                                    hiddenConnection.Key, removedCount);
                            }
                        }
                    }
                    // The group name is set whether or not Pulse was queried, so it is always
                    // present on the settings object serialized for the instances request.
                    arcSettings.ServerGroupName = userPref.ServerGroupName;
                    _logger.Debug("Attached ServerGroupName to settings: {0}", userPref.ServerGroupName);
                }
                else
                {
                    _logger.Debug("No user preferences provided");
                }

                //Call Arc to get instances
                _logger.Debug("Requesting instances from Arc API: _api/instances");
                // The instances route takes the adjusted settings as a JSON body; cookies from its
                // response are later applied to every returned instance.
                var requestInstance = new RestRequest("_api/instances", Method.POST);
                var jsonInstance = JsonConvert.SerializeObject(arcSettings);
                _logger.Debug("Instances request payload length: {0}", jsonInstance?.Length ?? 0);
                requestInstance.AddParameter("application/json", jsonInstance, ParameterType.RequestBody);
                var taskInstances = client.ExecuteAsync(requestInstance);
                taskInstances.Wait();
                var responseInstance = taskInstances.Result;
                
                _logger.Debug("Instances response received. StatusCode: {0}, IsSuccessful: {1}", 
                    responseInstance.StatusCode, responseInstance.IsSuccessful);
                
                if (!responseInstance.IsSuccessful)
                {
                    string msg = "Error retrieving instances response from Arc.";
                    _logger.Error("Instances request failed. StatusCode: {0}, ErrorMessage: {1}, ErrorException: {2}", 
                        responseInstance.StatusCode, responseInstance.ErrorMessage, responseInstance.ErrorException?.Message);
                    throw new ApplicationException(msg, responseInstance.ErrorException);
                }
                _logger.Debug("Deserializing instances response. Content length: {0}", responseInstance.Content?.Length ?? 0);

                // Version compares numerically, so "2.10" ranks above "2.4" (10 > 4) and "2.4.1"
                // also counts as at least 2.4. A null version, or one without a minor part such as
                // "2", makes the constructor throw and abandons the load.
                var arcVer = new Version(arcSettings.Version);
                var arcMinVer = new Version("2.4");
                List<Instance> instances = new List<Instance>();

                _logger.Debug("Comparing Arc version: {0} with 2.4", arcVer);
                // From 2.4 the reply wraps the list in an InstancesResponse, read through its
                // Instances property; earlier versions return a bare JSON array of instances.
                if (arcVer.CompareTo(arcMinVer) >= 0) //>="2.4"
                {
                    instances = JsonConvert.DeserializeObject<InstancesResponse>(responseInstance.Content).Instances;
                    _logger.Debug("Deserialized instances using InstancesResponse (Arc >= 2.4). Count: {0}", instances?.Count ?? 0);
                }
                else
                {
                    instances = JsonConvert.DeserializeObject<List<Instance>>(responseInstance.Content);
                    _logger.Debug("Deserialized instances using List<Instance> (Arc < 2.4). Count: {0}", instances?.Count ?? 0);
                }

                // In full refresh, copy is an empty collection, so every returned instance goes
                // through the new-instance path and no earlier Instance object or login state is
                // reused. The removed cache is reset too, so no credentials are restored. In
                // incremental mode, copy is the live _current object itself.
                var copy = new Instances();
                //Create a new instance of instances if full refresh otherwise use the current one to start from
                if (fullRefresh == true)
                {
                    _logger.Debug("Full refresh mode: Creating new instances collection");
                    copy = new Instances();
                    _removedInstances = new Instances();
                }
                else
                {
                    _logger.Debug("Incremental refresh mode: Using current instances. Count: {0}", Current?.Count ?? 0);
                    copy = Current;
                }
                

                //Keep the existing one
                if (copy != null)
                {
                    _logger.Debug("Processing existing instances to check for removed instances");
                    // Iterates a ToList snapshot because entries are removed from copy inside the
                    // loop, and removing from a Dictionary while enumerating it directly throws.
                    // An entry counts as gone when no returned instance has its ID, even if the
                    // name still appears. Example: held Sales has ID 7 and the response has Sales
                    // with ID 9, so the held one is parked and the returned one is then treated as
                    // new without credential restore.
                    foreach (var instance in copy.ToList())
                    {
                        // If not in the returned value
                        if (instances.Any(x => x.ID == instance.Value.ID) == false)
                        {
                            _logger.Debug("Instance removed from Arc: Name={0}, ID={1}", instance.Key, instance.Value.ID);
                            // Parking by name keeps only the latest object for that name, so a
                            // later removal replaces the credentials remembered for it.
                            if (_removedInstances.ContainsKey(instance.Key))
                            {
                                _removedInstances[instance.Key] = instance.Value;
                                _logger.Debug("Updated removed instance in cache: {0}", instance.Key);
                            }
                            else
                            {
                                _removedInstances.Add(instance.Key, instance.Value);
                                _logger.Debug("Added removed instance to cache: {0}", instance.Key);
                            }

                            copy.Remove(instance.Key);
                            _logger.Debug("Removed instance from current collection: {0}", instance.Key);
                        }
                    }
                    
                }

                // Cookies are rebuilt from name and value only, through the Cookie(name, value)
                // constructor; the response's domain, path and expiry are not carried over.
                var cookies = new List<Cookie>();
                _logger.Debug("Extracting cookies from response. Cookie count: {0}", responseInstance.Cookies?.Count ?? 0);
                foreach (var c in responseInstance.Cookies)
                {
                    var cookie = new Cookie(c.Name, c.Value);
                    cookies.Add(cookie);
                    _logger.Debug("Added cookie: Name={0}", c.Name);
                }

                // Starting from an empty collection means only instances present in this response
                // end up in Current.
                _current = new Instances();
                _logger.Debug("Processing {0} instances from Arc response", instances.Count);
                foreach (Instance instance in instances)
                {
                    _logger.Debug("Processing instance: Name={0}, ID={1}", instance.Name, instance.ID);
                    // These are set on every deserialized instance, but only a new instance keeps
                    // them; for a name already held, the held object goes into Current and this
                    // fresh object is not used.
                    instance.BaseUrl = arcUrl;
                    instance.Settings = settings;
                    instance.SetCookies(cookies);

                    //If we already have instance information
                    if (copy != null && copy.ContainsKey(instance.Name))
                    {
                        _logger.Debug("Instance exists in copy: {0}", instance.Name);
                        // The first instance with a given name wins; a later one with the same
                        // name, ignoring case, is only logged as an error and left out.
                        if (!_current.ContainsKey(instance.Name))
                        {
                            // Reusing the held object keeps its login state and handler. Its cube
                            // and dimension-attribute caches are cleared and its cubes are
                            // reloaded synchronously; a failed reload is logged and the instance
                            // still stays in Current.
                            Instance inst = copy[instance.Name];
                            _current.Add(inst.Name, inst);
                            _logger.Debug("Added existing instance to current: {0}", inst.Name);
                            
                            inst.ClearCubesCache();
                            inst.ClearDimensionHierarchyAttributesCache();
                            _logger.Debug("Cleared caches for instance: {0}", inst.Name);

                            try
                            {
                                _logger.Debug("Loading cubes for instance: {0}", inst.Name);
                                inst.LoadCubes().Wait();
                                _logger.Debug("Cubes loaded successfully for instance: {0}", inst.Name);
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex, "Error refreshing list of cubes for {0} TM1 instance.", instance.Name);
                            }
                        }
                        else
                        {
                            _logger.Error("{0} TM1 instance already exists in the list of instances. Try to disable connections or admin hosts that may contain duplicated server names.", instance.Name);
                        }
                    }
                    //If we don't have instance information already
                    else
                    {
                        _logger.Debug("Instance is new: {0}", instance.Name);
                        if (!_current.ContainsKey(instance.Name))
                        {
                            _current.Add(instance.Name, instance);
                            _logger.Debug("Added new instance to current: {0}", instance.Name);

                            //To restore credentials if the instance were recently removed
                            if (_removedInstances.ContainsKey(instance.Name) && _removedInstances[instance.Name].ID == instance.ID)
                            {
                                _logger.Debug("Restoring credentials for re-added instance: {0}", instance.Name);
                                _current[instance.Name].SetArcAuthorizationHeader(_removedInstances[instance.Name].GetArcAuthorizationHeader());
                                _current[instance.Name].RestoreCookies(_removedInstances[instance.Name].GetCookies());
                                _logger.Debug("Credentials restored for instance: {0}", instance.Name);
                            }

                            // Only newly added instances get the login handler; reused ones keep
                            // whatever handler they already had.
                            instance.LoginHandler = loginHandler;
                            _logger.Info("{0} loaded from admin host", instance.Name);
                        }
                        else
                        {
                            _logger.Error("{0} TM1 instance already exists in the list of instances. Try to disable connections or admin hosts that may contain duplicated server names.", instance.Name);
                        }
                    }
                }
                
                _logger.Info("Load instances completed successfully. Total instances: {0}, Logged in: {1}", _current.Count, LoggedInCount());
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to load instances. ArcUrl: {0}, Exception details: {1}", arcUrl, ex.ToString());
            }
            
            _logger.Debug("Returning current instances. Count: {0}", _current?.Count ?? 0);
            return _current;
        }
        
        public static bool IsLoggedIn()
        {
            // Returns true as soon as any held instance reports IsLoggedIn; an empty collection
            // gives false.
            foreach (var intance in Current)
            {
                if (intance.Value.IsLoggedIn)
                { return true; }
            }
            return false;
        }

        /// <summary>
        /// Takes the instance name from the third slash-separated part of the URL fragment and
        /// looks it up case-insensitively in Current. Example: the fragment "#/view/Sales/x" splits
        /// into ["#", "view", "Sales", "x"], so parts[2] is "Sales". A null or malformed URL throws
        /// inside the try and is logged at Debug; that case, a short fragment and an unknown name
        /// all return null.
        /// </summary>
        public static Instance FromUrl(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                var parts = uri.Fragment.Split('/');
                if (parts.Length > 2)
                {
                    string instance = parts[2];
                    if (Current.ContainsKey(instance))
                    {
                        return Current[instance];
                    }
                }
            }
            catch(Exception ex) { _logger.Debug(ex, "Unable to get instance from url"); }
            return null;
        }

        /// <summary>
        /// Returns the live shared collection itself, so changes made through it are seen by every
        /// static helper here.
        /// </summary>
        public static Instances Current
        {
            get { return _current; }
        }

        /// <summary>
        /// Counts held instances whose IsLoggedIn is true; Load logs this count when it finishes.
        /// </summary>
        public static int LoggedInCount()
        {
            int count = 0;
            foreach (var intance in Current)
            {
                if (intance.Value.IsLoggedIn)
                {count++;}
            }
            return count;
        }

        /// <summary>
        /// Builds a new list on each call holding only logged-in instances; changing that list does
        /// not change Current.
        /// </summary>
        public static List<Instance> GetLoggedInInstances()
        {
            List<Instance> instances= new List<Instance>();
            foreach (var intance in Current)
            {
                if (intance.Value.IsLoggedIn)
                { instances.Add(intance.Value); }
            }
            return instances;
        }
    }
}
