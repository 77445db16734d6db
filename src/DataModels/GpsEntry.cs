/*
 * JSON shape of the gps object in a device status reply; both values may be null.
 */
using System;

namespace IxnoMex.ELog.DataModels;

[Serializable]
public class GpsEntry
{
    public double? lat { get; set; }
    public double? lon { get; set; }
}
