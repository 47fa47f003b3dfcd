/*
 * Sealed record carrying one mailbox search outcome: State text, Found number, two texts and a
 * ListState.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace dorlerex.Host.Contract;

public sealed record ServerSearchAnswer (string State, int Found, string? Text, string? Notice, ListState List);
