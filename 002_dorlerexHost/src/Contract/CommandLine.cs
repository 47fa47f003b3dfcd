/*
 * Pairs a list of command segments with a raw text buffer.
 */
using System.Collections.Generic;

namespace dorlerex.Host.Contract;

public sealed record CommandLine(IReadOnlyList<CommandSegment> Segments, string Buffer);
