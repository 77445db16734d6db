using IxnoMex.ELog.DataModels;
using System.Collections.Generic;
using System.Text.Json;

namespace IxnoMex.ELog.StatusOutputTypes
{
    /// <summary>
    /// Plain System.Text.Json mapping of StatusEntry with default options, so numbers stay JSON
    /// numbers and property names match the model exactly.
    /// </summary>
    public class Json : IStatusOutput
    {
        /// <summary>
        /// Convert a json string to a StatusEntry model
        /// </summary>
        /// <param name="str">A json string that represents a StatusEntry model</param>
        /// <returns>StatusEntry model</returns>
        public StatusEntry? ToModel(string str)
        {
            // Returns null when the input is the JSON literal null; malformed JSON throws
            // JsonException.
            return JsonSerializer.Deserialize<StatusEntry>(str);
        }

        /// <summary>
        /// Convert a json string to a list of StatusEntry models
        /// </summary>
        /// <param name="str">A json string that represents a list of StatusEntry models</param>
        /// <returns>List of StatusEntry models</returns>
        public List<StatusEntry>? ToModels(string str)
        {
            // An empty array gives an empty list, and the literal null gives null rather than an
            // empty list.
            return JsonSerializer.Deserialize<List<StatusEntry>>(str);
        }

        /// <summary>
        /// Serialize a StatusEntry model to a json string
        /// </summary>
        /// <param name="statusEntry">StatusEntry model</param>
        /// <returns>Json string that represents the StatusEntry model</returns>
        public string ToString(StatusEntry statusEntry)
        {
            return JsonSerializer.Serialize(statusEntry);
        }

        /// <summary>
        /// Serialize a list of StatusEntry models to a json string
        /// </summary>
        /// <param name="statusEntries">List of StatusEntry models</param>
        /// <returns>Json string that represents the list of StatusEntry models</returns>
        public string ToString(List<StatusEntry> statusEntries)
        {
            return JsonSerializer.Serialize(statusEntries);
        }
    }
}
