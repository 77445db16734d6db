/*
 * Describes how one setting is given on the command line: its short and long option names, its
 * help text, and the placeholder shown in help. It also says whether the value may be left out,
 * and which type the text is converted to.
 */
using System;

namespace IxnoMex.ELog.Config;

public class ConfigArgAttribute : ConfigAttributeBase
{
    public string ShortName { get; }

    public string LongName { get; }

    public string HelpText { get; }

    public string ArgumentName { get; }

    public bool OptionalArgument { get; }

    public Type AcceptedValueType { get; }

    public ConfigArgAttribute(string shortName, string longName, string helpText, string argumentName = null, bool optionalArgument = false, Type acceptedValueType = null)
    {
        ShortName = shortName;
        LongName = longName;
        HelpText = helpText;
        ArgumentName = argumentName;
        OptionalArgument = optionalArgument;
        AcceptedValueType = acceptedValueType;
    }
}
