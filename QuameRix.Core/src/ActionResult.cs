using System.Collections.Generic;

namespace QuameRix.Core;

/// <summary>
/// Outcome of a tool action: its outputs, an optional note key with positional args,
/// and optional text.
/// </summary>
public sealed record ActionResult(
    IReadOnlyList<string> Outputs,
    string? NoteKey = null,
    IReadOnlyList<string>? NoteArgs = null,
    string? Text = null);
