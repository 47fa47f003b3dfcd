namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>What is still being written for a parameter.</summary>
public sealed record UnreadValue(ParameterDescriptor Parameter, string Written);
