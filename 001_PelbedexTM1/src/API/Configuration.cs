namespace Pelbedex.TM1.API
{
    /// <summary>
    /// https://www.ibm.com/docs/en/planning-analytics/2.0.0?topic=tm1-advanced-techniques
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// OData Context
        /// </summary>
        public string OdataContext { get; set; }
        /// <summary>
        /// ServerName - tm1s.cfg - the name of the server
        /// </summary>
        public string ServerName { get; set; } 
        /// <summary>
        /// AdminHost - tm1s.cfg - the name or address of the computer to use if more than one network interface card (NIC) is installed on your computer.
        /// </summary>
        public string AdminHost { get; set; }
        /// <summary>
        /// ProductVersion - tm1s.cfg - the version of the server
        /// </summary>
        public string ProductVersion { get; set; }
        /// <summary>
        /// PortNumber - tm1s.cfg - the TCP/IP port number. For example, PortNumber=7832
        /// </summary>
        public long? PortNumber { get; set; }
        /// <summary>
        /// ClientMessagePortNumber - tm1s.cfg - the TCP/IP message port number. This information is used by the TM1 Perspectives Excel Add-In to communicate with the TM1 server
        /// </summary>
        public long? ClientMessagePortNumber { get; set; }
        /// <summary>
        /// HTTPPortNumer - tm1s.cfg - the http port number.
        /// </summary>
        public long? HttpPortNumber { get; set; }
        /// <summary>
        /// IntegratedSecurityMode - tm1s.cfg - indicates if the server is running with integrated security.
        /// </summary>
        public bool? IntegratedSecurityMode { get; set; }
        /// <summary>
        /// SecurityMode - tm1s.cfg - the security mode of the server.
        /// </summary>
        public string SecurityMode { get; set; }
        /// <summary>
        /// PrincipalName - the principal name of the server.
        /// </summary>
        public string PrincipalName { get; set; }
        /// <summary>
        /// SecurityPackageName - tm1s.cfg - the security package the server uses. For example, SecurityPackageName=SSPI
        /// </summary>
        public string SecurityPackageName { get; set; }
        /// <summary>
        /// ClientCAMURIs - tm1s.cfg - the CAM URIs available to clients.
        /// </summary>
        public object[] ClientCamurIs { get; set; }
        /// <summary>
        /// WebCAMURI - the CAM URI used by the web client.
        /// </summary>
        public string WebCamuri { get; set; }
        /// <summary>
        /// ClientPingCAMPassport - the interval at which clients ping the CAM passport.
        /// </summary>
        public long? ClientPingCamPassport { get; set; }
        /// <summary>
        /// ServerCAMURI - tm1s.cfg – the CAM URI used by the server.
        /// </summary>
        public string ServerCamuri { get; set; }
        /// <summary>
        /// AllowSeparateNandCRules - tm1s.cfg - the rule loading considerations. If TRUE, you can load normal rules and feeder rules in separate files
        /// </summary>
        public bool? AllowSeparateNandCRules { get; set; }
        /// <summary>
        /// DistributedOutputDir - tm1s.cfg – the directory to which to send distributed output files.
        /// </summary>
        public string DistributedOutputDir { get; set; }
        /// <summary>
        /// DisableSandboxing - tm1s.cfg - the settings for TM1 Sandbox. TRUE when server sandboxing is disabled.
        /// </summary>
        public bool? DisableSandboxing { get; set; }
        /// <summary>
        /// JobQueuing - tm1s.cfg - T to run the TM1 Server process queue.
        /// </summary>
        public bool? JobQueuing { get; set; }
        /// <summary>
        /// ForceReevaluationOfFeedersForFedCellsOnDataChange - tm1s.cfg - the feeder rules. TRUE to force recalculation of fed cells when data changes.
        /// </summary>
        public bool? ForceReevaluationOfFeedersForFedCellsOnDataChange { get; set; }
        /// <summary>
        /// DataBaseDirectory - tm1s.cfg - the path to where you save the database files.
        /// </summary>
        public string DataBaseDirectory { get; set; }
        /// <summary>
        /// UnicodeUpperLowerCase - tm1s.cfg - TRUE if the server is running with unicode casing
        /// </summary>
        public bool? UnicodeUpperLowerCase { get; set; }
    }
}
