/*
 * Lists the compute systems known to the Windows Host Compute Service that match a filter. The
 * filter object is serialized to JSON and passed to vmcompute.dll, and the JSON array it returns
 * is deserialized into summaries. A nonzero return code becomes an exception instead.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Docker.Backend
{
    public class Hcs
    {
        /// <summary>
        /// Both out strings come back as JSON text, marshalled from native wide strings.
        /// </summary>
        [DllImport("vmcompute.dll", ExactSpelling = true)]
        private static extern Int32 HcsEnumerateComputeSystems([MarshalAs(UnmanagedType.LPWStr)] string query, [MarshalAs(UnmanagedType.LPWStr)] out string computeSystems, [MarshalAs(UnmanagedType.LPWStr)] out string result);

        public List<ComputeSystemResume> QueryComputeSystems(ComputeSystemQuery query)
        {
            string queryJson = JsonConvert.SerializeObject(query);

            string systems, result;

            var hr = HcsEnumerateComputeSystems(queryJson, out systems, out result);
            // Any nonzero code counts as failure, and the result string becomes the exception
            // message.
            if (hr != 0)
            {
                throw new InvalidOperationException(result);
            }

            return JsonConvert.DeserializeObject<List<ComputeSystemResume>>(systems);
        }

        public class ComputeSystemQuery
        {
            /// <summary>
            /// Null lists are left out of the JSON, so an unset filter is omitted rather than sent
            /// as null.
            /// </summary>
            [JsonProperty("Ids", NullValueHandling = NullValueHandling.Ignore)]
            public List<string> Ids { get; set; }

            [JsonProperty("Types", NullValueHandling = NullValueHandling.Ignore)]
            public List<string> Types { get; set; }

            [JsonProperty("Names", NullValueHandling = NullValueHandling.Ignore)]
            public List<string> Names { get; set; }

            [JsonProperty("Owners", NullValueHandling = NullValueHandling.Ignore)]
            public List<string> Owners { get; set; }
        }

        /// <summary>
        /// One entry of the returned array; JSON properties without a matching member are ignored.
        /// </summary>
        public class ComputeSystemResume
        {
            public string Id { get; set; }

            public string Name { get; set; }

            public string Owner { get; set; }

            public string RuntimeId { get; set; }
        }

        public class ErrorEvent
        {
            public string Message { get; set; }

            public string StackTrace { get; set; }

            public string Provider { get; set; }

            public UInt16 EventId { get; set; }

            public UInt32 Flags { get; set; }

            public string Source { get; set; }
        }
    }
}
