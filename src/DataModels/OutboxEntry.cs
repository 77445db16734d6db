/*
 * JSON shape of a reply's outbox part; OutboxStateHandler compares transmitted with count to
 * decide whether a transfer is complete.
 */
using System;

namespace IxnoMex.ELog.DataModels;

[Serializable]
public class OutboxEntry
{
    public int? txid { get; set; }
    public int count { get; set; }
    public int transmitted { get; set; }
}
