using System;

namespace IxnoMex.ELog.Config;

/// <summary>
/// A setting that is unknown, missing its value or not valid; StateManager prints it and exits.
/// </summary>
public class ConfigException : Exception
{
    public ConfigException(string message, Exception innerException = null) : base(message, innerException)
    {
    }
}
