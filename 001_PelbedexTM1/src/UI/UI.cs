/*
 * Plain data types shared by the UI: saved user preferences with Pulse connection entries, licence
 * details, and event arguments for completed requests, element selection, downloads, new windows
 * and server reloads. Request and Response create their header collections empty, so handlers can
 * add entries without null checks. Only Url and StatusCode are fixed at construction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Windows.Threading;
using Pelbedex.TM1.fa;
using RestSharp;

namespace Pelbedex.TM1.UI
{
	public class PulseConnection
	{
		public string Name { get; set; }
		public string URL { get; set; }
		public string PulseEnvironment { get; set; }
		public string PulseInstance { get; set; }
		public bool PulseTracking { get; set; }
	}

	public class ArcUserPreferences
	{
		/// <summary>
		/// Maps a string key to a flag. Like the other collections in this class, it stays null
		/// until something assigns it.
		/// </summary>
		public Dictionary<string, bool> HiddenConnections { get; set; }
		public Dictionary<string, bool> HiddenAdminHosts { get; set; }
		public string ServerGroupName { get; set; }
		public List<PulseConnection> PulseConnections { get; set; }
	}

	public class LicenseInfo
	{
		public string Name { get; set; }
		public string Expiry { get; set; }
		public string ComputerName { get; set; }
		public string NetworkDomainName { get; set; }
		public string ComputerDomainName { get; set; }
		public string UserDomain { get; set; }
		public string UserDnsDomain { get; set; }
		public string Status { get; set; }
		public bool IsValid { get; set; }
	}

	public class RequestCompleteEventArgs : EventArgs
    {
		public Request Request { get; set; }
		public Response Response { get; set; }

	}

	public class ElementSelectedEventArgs : EventArgs
	{
		public string Cell { get; set; }
		public string[] Arguments { get; set; }
		public string Subset { get; set; }
		public string Alias { get; set; }
		public List<string> Elements { get; set; }
	}

	public class DownloadCompleteEventArgs: EventArgs
	{

		public string Path { get; set; }

	}

	public class NewWindowEventArgs: EventArgs
	{

		public string TargetUrl { get; set; }

	}

	public class Request
	{
		/// <summary>
		/// Set only by the constructor, so a request's target cannot change after the event data is
		/// built.
		/// </summary>
		public string Url { get; private set; }
		public NameValueCollection Headers { get; set; }

		public Request(string url)
		{
			Url = url;
			Headers = new NameValueCollection();
		}
	}
	
	public class Response
	{
		public NameValueCollection Headers { get; set; }
		public List<Cookie> Cookies { get; set; }
		/// <summary>
		/// Fixed at construction. Headers and cookies begin empty, to be filled afterwards.
		/// </summary>
		public int StatusCode { get; private set; }

		public Response(int statusCode)
		{
			StatusCode = statusCode;
			Headers = new NameValueCollection();
			Cookies = new List<Cookie>();
		}

	}

	public class ServersReloadedEventArgs: EventArgs
	{

		public ArcUserPreferences UserPref { get; set; }

	}
}
