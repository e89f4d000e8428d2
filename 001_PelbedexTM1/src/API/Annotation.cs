/*
 * Holds one annotation record read with Newtonsoft.Json, where four properties map to camelCase
 * JSON names. Equality and hashing use only ID and CommentValue. CreatedLocal and LastUpdatedLocal
 * turn a stored timestamp into a local-time string and return the raw value when it cannot be
 * parsed.
 */
using Newtonsoft.Json;
using System;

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

        [JsonProperty(PropertyName = "commentLocation")]
        public string CommentLocation { get; set; }

        [JsonProperty(PropertyName = "commentType")]
        public string CommentType { get; set; }

        [JsonProperty(PropertyName = "commentValue")]
        public string CommentValue { get; set; }

        [JsonProperty(PropertyName = "objectName")]
        public string ObjectName { get; set; }

        public override bool Equals(object obj) => Equals(obj as Annotation);

        public virtual bool Equals(Annotation other)
        {

            if (other == null)
                return false;

            // Text, creator and timestamps are ignored, so records with the same ID and value are
            // equal even if their text differs. GetHashCode combines the same two fields, which
            // keeps hashing consistent with this.
            if (other.ID == ID && other.CommentValue == CommentValue)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            return (13 * 7 + (ID?.GetHashCode() ?? 0)) * 7 + (CommentValue?.GetHashCode() ?? 0);
        }

        public string CreatedLocal
        {
            get
            {
                try
                {
                    // Expects a yyyy-MM-ddTHH:mm:ss prefix: the first ten characters lose their
                    // dashes and characters 11 to 18 lose their colons before parsing as
                    // yyyyMMddHHmmss. Any zone suffix is dropped, and ToLocalTime treats the
                    // unspecified result as UTC.
                    string date = Created.Substring(0, 10).Replace("-", "");
                    string time = Created.Substring(11, 8);
                    time = time.Replace(":", "");
                    DateTime createdUTC = DateTime.ParseExact(date + time, "yyyyMMddHHmmss", null);
                    DateTime createdLocal = createdUTC.ToLocalTime();
                    return createdLocal.ToString();
                }
                catch
                {
                    // A null, too-short or malformed Created ends up here and is returned
                    // unchanged.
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
                    // A record that was never updated shows its creation time instead.
                    if (String.IsNullOrEmpty(LastUpdated))
                        return CreatedLocal;

                    string date = LastUpdated.Substring(0, 10).Replace("-", "");
                    string time = LastUpdated.Substring(11, 8);
                    time = time.Replace(":", "");
                    DateTime createdUTC = DateTime.ParseExact(date + time, "yyyyMMddHHmmss", null);
                    DateTime createdLocal = createdUTC.ToLocalTime();
                    return createdLocal.ToString();
                }
                catch
                {
                    return LastUpdated;
                }
            }

        }
    }

}
