/*
 * Small helpers for the windows: a deep copy through JSON, the encoding of a name as one route
 * segment of an Arc page, and the test for blob URLs.
 */
using System;
using Newtonsoft.Json;

namespace Pelbedex.TM1.Helpers
{
    public static class Helper
    {
        // Copies through JSON, so only serialisable public state is carried over.
        public static T DeepCopy<T>(T value)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }

        // A null name gives an empty segment.
        public static string EncodeName(string name)
        {
            return Uri.EscapeDataString(name ?? "");
        }

        public static bool IsBlob(string url)
        {
            return url != null && url.StartsWith("blob:", StringComparison.OrdinalIgnoreCase);
        }
    }
}
