/*
 * Turns status entries into comma-separated lines and back. Numbers go through the invariant
 * culture, so the decimal separator is always a point. A missing value is written as an empty
 * field, so every line keeps its six columns. Writing a list writes each entry in the single-entry
 * form, one per line.
 */
using IxnoMex.ELog.DataModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxnoMex.ELog.StatusOutputTypes
{
    /// <summary>
    /// One line per entry, no header: ts,lat,lon,sig,speed,course. Numbers use the invariant
    /// culture and a null value is an empty field.
    /// </summary>
    public class StatusOutputCsv : IStatusOutput
    {
        public List<StatusEntry> ToModels(string str)
        {
            // Splitting on '\n' and trimming '\r' reads both Unix and Windows line endings.
            // Whitespace-only lines are dropped, so leading or trailing newlines give no entry. A
            // line with fewer than six fields throws IndexOutOfRangeException, and an empty or
            // non-integer sig throws FormatException.
            return str.Split('\n')
                .Select(line => line.TrimEnd('\r'))
                .Where(line => line.Trim().Length > 0)
                .Select(line =>
                {
                    var fields = line.Split(',');
                    return new StatusEntry()
                    {
                        ts = fields[0],
                        gps = new GpsEntry()
                        {
                            lat = ParseNumber(fields[1]),
                            lon = ParseNumber(fields[2])
                        },
                        sig = int.Parse(fields[3], CultureInfo.InvariantCulture),
                        speed = ParseNumber(fields[4]),
                        course = ParseNumber(fields[5])
                    };
                }).ToList();
        }

        public string ToString(StatusEntry statusEntry)
        {
            // A null gps gives two empty fields. For example, lat 59.1234, lon 24.5, sig 3, speed
            // 12.25 and a null course give "ts,59.1234,24.5,3,12.25,", ending in a comma.
            return string.Join(",",
                statusEntry.ts,
                FormatNumber(statusEntry.gps?.lat),
                FormatNumber(statusEntry.gps?.lon),
                statusEntry.sig.ToString(CultureInfo.InvariantCulture),
                FormatNumber(statusEntry.speed),
                FormatNumber(statusEntry.course));
        }

        public string ToString(List<StatusEntry> statusEntries)
        {
            // Every entry, the last included, ends with Environment.NewLine. An empty list gives
            // an empty string.
            return string.Concat(statusEntries.Select(entry => ToString(entry) + Environment.NewLine));
        }

        private static string FormatNumber(double? value)
        {
            return value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static double? ParseNumber(string field)
        {
            // Only an exactly empty field becomes null. Anything else must parse as an
            // invariant-culture number, or double.Parse throws.
            return field.Length == 0 ? null : double.Parse(field, CultureInfo.InvariantCulture);
        }
    }
}
