/*
 * JSON shape of one status reading, which is also the row type the status output writes and, in
 * in-place mode, reads back.
 */
using System;

namespace IxnoMex.ELog.DataModels;

[Serializable]
public class StatusEntry
{
    public string ts { get; set; }
    public GpsEntry gps { get; set; }
    public int sig { get; set; }
    public double? speed { get; set; }
    public double? course { get; set; }
}
