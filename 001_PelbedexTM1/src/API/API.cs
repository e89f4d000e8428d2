/*
 * Holds shared API types. Annotations can show their timestamps in local time. An exception type
 * records the HTTP status and flags authorisation failures. Helpers choose the id for an
 * application document from the server's product version. The version check reads only the major
 * number. IdFor gives the id to request a create with, and IdFromCreateResponse prefers the id the
 * server returns.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Pelbedex.TM1.UI;
using Newtonsoft.Json;
using RestSharp;

namespace Pelbedex.TM1.API
{
    public class Annotation
    {
        public string ID { get; set; }
        public string Text { get; set; }
        public string Creator { get; set; }
        public string Created { get; set; }
        public string LastUpdatedBy { get; set; }
        public string LastUpdated { get; set; }
        [JsonProperty("commentLocation")]
        public string CommentLocation { get; set; }
        [JsonProperty("commentType")]
        public string CommentType { get; set; }
        [JsonProperty("commentValue")]
        public string CommentValue { get; set; }
        [JsonProperty("objectName")]
        public string ObjectName { get; set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as Annotation);
        }

        public virtual bool Equals(Annotation other)
        {
            if (other == null) return false;

            // Two annotations are equal when both ID and comment value match. GetHashCode combines
            // the same two fields, so equal annotations hash alike.
            if (other.ID == ID && other.CommentValue == CommentValue) return true;
            return false;
        }

        public override int GetHashCode()
        {
           return ((13 * 7  + (ID?.GetHashCode() ?? 0))* 7 + (CommentValue?.GetHashCode() ?? 0));
        }

        public string CreatedLocal
        {
            get
            {
                try
                {
                    // Expects yyyy-MM-dd, any single character, then HH:mm:ss at the start. The
                    // first ten characters lose their dashes and characters 11 to 18 lose their
                    // colons, giving yyyyMMddHHmmss.
                    var dt = Created.Substring(0, 10).Replace("-", "");
                    var tm = Created.Substring(11, 8);
                    tm = tm.Replace(":", "");

                    var created = DateTime.ParseExact(dt + tm, "yyyyMMddHHmmss", null);
                    // The parsed value has an unspecified kind, so ToLocalTime treats it as UTC
                    // and shifts it by the machine's offset.
                    created = created.ToLocalTime();

                    return created.ToString();
                } catch
                {
                    // A null, short or unparseable value is returned as stored (null stays null)
                    // instead of failing the display.
                    return Created;
                }
            }
        }

        public string LastUpdatedLocal
        {
            get
            {
                try
                {
                    if(String.IsNullOrEmpty(LastUpdated))
                    {
                        // An annotation that was never updated shows its creation time.
                        return CreatedLocal;
                    }

                    var dt = LastUpdated.Substring(0, 10).Replace("-", "");
                    var tm = LastUpdated.Substring(11, 8);
                    tm = tm.Replace(":", "");

                    var lastUpdated = DateTime.ParseExact(dt + tm, "yyyyMMddHHmmss", null);
                    lastUpdated = lastUpdated.ToLocalTime();

                    return lastUpdated.ToString();
                }
                catch
                {
                    return LastUpdated;
                }
            }
        }
    }

    public class APIException : Exception
    {
        public int StatusCode { get; private set; }

        // Convenience: http 401/403.
        public bool IsUnauthorized { get; private set; }

        public APIException(string message) : base(message)
        {
        }

        public APIException(string message, Exception ex) : base(message, ex)
        {
        }

        public APIException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
            // Both 401 and 403 set IsUnauthorized; the message-only constructors leave StatusCode
            // at 0.
            if (statusCode == 401 || statusCode == 403) IsUnauthorized = true;
        }

        public APIException(int statusCode, string message, Exception ex) : base(message, ex)
        {
            StatusCode = statusCode;
            if (statusCode == 401 || statusCode == 403) IsUnauthorized = true;
        }
    }

    public static class ApplicationDocument
    {
        // Before Arc 12 an application document is addressed by its name with a ".blob" suffix;
        // from Arc 12 on it is addressed by the bare name.
        public const string V11Suffix = ".blob";

        // The addressable id for an application on a given server: the raw name on Arc 12 or when it
        // already ends in ".blob" (case-insensitively), otherwise "<Name>.blob".
        public static string IdFor(string name, string productVersion)
        {
            if (IsV12(productVersion) || name.EndsWith(V11Suffix, StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }

            // Example: "Sales" on version 11.8 becomes "Sales.blob", while "Sales.BLOB" is kept as
            // is.
            return name + V11Suffix;
        }

        public static bool IsV12(string productVersion)
        {
            if (string.IsNullOrEmpty(productVersion)) return false;

            int major;
            // Example: "12.0.1" gives major 12 and true; "11.8" gives false, as does a non-numeric
            // first part.
            return int.TryParse(productVersion.Split('.')[0], out major) && major >= 12;
        }

        // The id the server answers with is authoritative; anything unreadable falls back to the
        // requested id.
        public static string IdFromCreateResponse(string responseContent, string requestedId)
        {
            if (string.IsNullOrEmpty(responseContent)) return requestedId;

            try
            {
                var doc = JsonConvert.DeserializeObject<Content>(responseContent);
                // A reply without an ID, or JSON that reads as null, keeps the requested id; only
                // JsonException is swallowed.
                if (doc != null && !string.IsNullOrEmpty(doc.ID)) return doc.ID;
            }
            catch (JsonException)
            {
            }

            return requestedId;
        }
    }
}
