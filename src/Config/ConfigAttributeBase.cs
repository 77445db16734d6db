/*
 * Common base of the three setting-source attributes, which may only be placed on properties.
 */
using System;

namespace IxnoMex.ELog.Config;

[AttributeUsage(AttributeTargets.Property)]
public abstract class ConfigAttributeBase : Attribute
{
    protected ConfigAttributeBase() {}
}
