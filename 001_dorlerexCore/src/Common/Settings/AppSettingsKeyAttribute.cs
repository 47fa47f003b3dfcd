using System;

namespace dorlerex.Core.Common.Settings;

/// <summary>Marks a settings key, or a method that builds one.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Field, AllowMultiple = false)]
public sealed class AppSettingsKeyAttribute : Attribute
{
}
