/*
 * Dispatches events to callbacks within the process, keyed by the full name of the event's static
 * type. Callbacks run synchronously on the raising thread, in registration order. Raising an event
 * with no registered handler does nothing. Because the key comes from typeof(T), an event raised
 * through a base type or interface reaches only handlers registered under that same type.
 */
using System;
using System.Collections.Generic;
using IxnoMex.ELog.EventHandling.Events;

namespace IxnoMex.ELog.EventHandling;

public class EventManager
{
    private readonly Dictionary<string, List<Action<object>>> _callbacks = new();

    public void RegisterEventHandler<T>(Action<T> callback) where T : IEvent
    {
        if (!TryGetEventName<T>(out var eventName))
        {
            return;
        }

        if (!_callbacks.ContainsKey(eventName))
        {
            _callbacks.Add(eventName, new List<Action<object>>());
        }

        _callbacks[eventName].Add(o => callback((T)o));
    }

    public void RaiseEvent<T>(T evt) where T : IEvent
    {
        if (!TryGetEventName<T>(out string eventName))
        {
            return;
        }

        if (!_callbacks.ContainsKey(eventName))
        {
            return;
        }

        foreach (var callback in _callbacks[eventName])
        {
            callback(evt);
        }
    }

    private static bool TryGetEventName<T>(out string eventName)
    {
        eventName = typeof(T).FullName;

        return eventName != null;
    }
}
