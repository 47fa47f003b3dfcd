/*
 * Immutable conversation view pairing subject and participants text with its ordered cards.
 */
using System;
using System.Collections.Generic;

namespace dorlerex.Host.Contract;

public sealed record ConversationView(
    String Subject,
    String Participants,
    String CountText,
    IReadOnlyList<ConversationCard> Cards);
