/*
 * Encodes an action name, a location and an optional partition offset as UTF-8 JSON wrapped in
 * Base64, and decodes that form back. The parameterless constructor starts with empty strings that
 * deserialization then fills.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WinFileSearch.Requests
{
    class StartupRequest
    {
        public string ActionName { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// The partition's byte offset on the disk named by Location, for "ScanPartition".
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ulong? PartitionOffset { get; set; }

        public StartupRequest()
        {
            ActionName = string.Empty;
            Location = string.Empty;
        }

        public StartupRequest(string actionName, string location)
        {
            ActionName = actionName;
            Location = location;
        }

        public static StartupRequest FromString(string base64)
        {
            // Throws on malformed Base64 or JSON, and a JSON null literal would return null
            // despite the null-forgiving operator.
            return JsonSerializer.Deserialize<StartupRequest>(Encoding.UTF8.GetString(Convert.FromBase64String(base64)))!;
        }

        public override string ToString()
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize<StartupRequest>(this)));
        }
    }
}
