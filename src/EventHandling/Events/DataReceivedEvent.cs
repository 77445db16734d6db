/*
 * Raised by StatusStateHandler with a whole reply whose inbox rxid is set.
 */
using IxnoMex.ELog.DataModels;

namespace IxnoMex.ELog.EventHandling.Events;

public class DataReceivedEvent : IEvent
{
    public Response Response { get; init; }
}
