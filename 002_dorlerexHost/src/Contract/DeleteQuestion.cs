/*
 * Immutable wording for a delete confirmation prompt, plus an Asked flag.
 */
using System;

namespace dorlerex.Host.Contract;

public sealed record DeleteQuestion(
    bool Asked,
    String Title,
    String Message,
    String ConfirmLabel,
    String CancelLabel,
    String? StopAskingLabel);
