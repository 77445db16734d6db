/*
 * Top-level shape of every device reply, deserialized case-insensitively by SendHttpRequest.
 */
using System;

namespace IxnoMex.ELog.DataModels;

[Serializable]
public class Response
{
    public StatusEntry status { get; set; }

    public OutboxEntry outbox { get; set; }

    public InboxEntry inbox { get; set; }
}
