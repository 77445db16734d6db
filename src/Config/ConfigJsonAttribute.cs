/*
 * Names the top-level key in the JSON settings file that sets the marked property.
 */
namespace IxnoMex.ELog.Config;

public class ConfigJsonAttribute : ConfigAttributeBase
{
    public string Name { get; }

    public ConfigJsonAttribute(string name)
    {
        Name = name;
    }
}
