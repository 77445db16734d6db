namespace IxnoMex.ELog.EventHandling;

/// <summary>
/// Marks a class that EventManager can route to its handlers.
/// </summary>
public interface IEvent
{
}
