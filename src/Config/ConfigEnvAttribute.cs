/*
 * Names the environment variable that can set the marked property.
 */
namespace IxnoMex.ELog.Config;

public class ConfigEnvAttribute : ConfigAttributeBase
{
    public string Name { get; }

    public ConfigEnvAttribute(string name)
    {
        Name = name;
    }
}
