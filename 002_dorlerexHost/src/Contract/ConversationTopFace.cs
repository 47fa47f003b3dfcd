/*
 * Immutable summary row for one conversation shown in a list.
 */
using System;

namespace dorlerex.Host.Contract;

public sealed record ConversationTopFace(
    String Subject,
    String CountText,
    String SenderName,
    String Initials,
    int Hue,
    bool Unread,
    bool IsDraft);
