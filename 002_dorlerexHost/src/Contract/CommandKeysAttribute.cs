using System;

namespace dorlerex.Host.Contract;

/// <summary>
/// Marks a command parameter or property whose type is a dictionary of keyed values.
/// </summary>
[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property, AllowMultiple = false)]
public sealed class CommandKeysAttribute : Attribute
{
}
