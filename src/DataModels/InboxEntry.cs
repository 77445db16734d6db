/*
 * JSON shape of a reply's inbox part; StatusStateHandler raises DataReceivedEvent only when rxid
 * has a value.
 */
using System;

namespace IxnoMex.ELog.DataModels;

[Serializable]
public class InboxEntry
{
    public int? rxid { get; set; }
    public int? count { get; set; }
    public int? number { get; set; }
    public string text { get; set; }
}
