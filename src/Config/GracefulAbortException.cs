using System;

namespace IxnoMex.ELog.Config;

/// <summary>
/// Ends the start without an error, as after the help text; StateManager exits with code 0.
/// </summary>
public class GracefulAbortException : Exception
{
}
