using IxnoMex.ELog.DataModels;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxnoMex.ELog.StatusOutputTypes
{
    /// <summary>
    /// Output format where every numeric value is written as a JSON string with a fixed number of
    /// decimals and a dot separator.
    /// </summary>
    public class StringJson : IStatusOutput
    {
        /// <summary>
        /// Convert a json string to a StatusEntry model
        /// </summary>
        /// <param name="str">A json string that represents a StatusEntry model</param>
        /// <returns>StatusEntry model</returns>
        public StatusEntry? ToModel(string str)
        {
            // The numbers are written as strings, so they are read from strings too.
            return JsonSerializer.Deserialize<StatusEntry>(str, new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowReadingFromString });
        }

        /// <summary>
        /// Convert a json string to a list of StatusEntry models
        /// </summary>
        /// <param name="str">A json string that represents a list of StatusEntry models</param>
        /// <returns>List of StatusEntry models</returns>
        public List<StatusEntry>? ToModels(string str)
        {
            // Each element must have gps, lat, lon, speed, course, ts and sig properties holding
            // strings; a missing property throws KeyNotFoundException and a non-string value
            // throws InvalidOperationException.
            return JsonSerializer.Deserialize<List<JsonElement>>(str)?.Select(el =>
            {
                var gps = el.GetProperty("gps");

                double? lat = null, lon = null, speed = null, course = null;

                // Numbers are written with a dot separator, so they are parsed with the invariant
                // culture. A value that fails to parse becomes null rather than an error.
                if (double.TryParse(gps.GetProperty("lat").GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var numLat))
                {
                    lat = numLat;
                }

                if (double.TryParse(gps.GetProperty("lon").GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var numLon))
                {
                    lon = numLon;
                }

                if (double.TryParse(el.GetProperty("speed").GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var numSpeed))
                {
                    speed = numSpeed;
                }

                if (double.TryParse(el.GetProperty("course").GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var numCourse))
                {
                    course = numCourse;
                }

                return new StatusEntry()
                {
                    ts = el.GetProperty("ts").GetString(),
                    gps = new GpsEntry()
                    {
                        lat = lat,
                        lon = lon
                    },
                    sig = int.Parse(el.GetProperty("sig").GetString() ?? "-1"),
                    speed = speed,
                    course = course
                };
            }).ToList();
        }

        /// <summary>
        /// Serialize a StatusEntry model to a json string
        /// </summary>
        /// <param name="statusEntry">StatusEntry model</param>
        /// <returns>Json string that represents the StatusEntry model</returns>
        public string ToString(StatusEntry statusEntry)
        {
            return JsonSerializer.Serialize(ToObject(statusEntry));
        }

        /// <summary>
        /// Serialize a list of StatusEntry models to a json string
        /// </summary>
        /// <param name="statusEntries">List of StatusEntry models</param>
        /// <returns>Json string that represents the list of StatusEntry models</returns>
        public string ToString(List<StatusEntry> statusEntries)
        {
            return JsonSerializer.Serialize(statusEntries.Select(ToObject).ToList());
        }

        /// <summary>
        /// Convert a StatusEntry model into an an object that produces a more refined StringJson
        /// </summary>
        /// <param name="statusEntry">StatusEntry model</param>
        /// <returns>Refined object</returns>
        private static object ToObject(StatusEntry statusEntry)
        {
            // Anonymous type so the serializer writes strings instead of the model's numeric
            // types. A null lat, lon, speed or course is written as JSON null.
            return new
            {
                ts = statusEntry.ts,
                gps = new
                {
                    lat = statusEntry.gps.lat?.ToString("N4").Replace(",", "."),
                    lon = statusEntry.gps.lon?.ToString("N4").Replace(",", ".")
                },
                sig = statusEntry.sig.ToString(),
                speed = statusEntry.speed?.ToString("N2").Replace(",", "."),
                course = statusEntry.course?.ToString("N2").Replace(",", ".")
            };
        }
    }
}
