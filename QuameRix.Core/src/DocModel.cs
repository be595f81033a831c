using System.Collections.Generic;
using System.Linq;

namespace QuameRix.Core;

/// <summary>
/// A run of text sharing one style — the atoms a converter preserves as much as each target format permits.
/// </summary>
/// <param name="Text">The run's characters.</param>
/// <param name="Bold">Whether the run is strong.</param>
/// <param name="Italic">Whether the run is emphasised.</param>
public sealed record TextRun(string Text, bool Bold = false, bool Italic = false);

/// <summary>
/// One structural block of a document — a single vocabulary every format readable here both reads into and
/// writes out of (see <see cref="BlockKind"/>).
/// </summary>
/// <param name="Kind">The block's role.</param>
/// <param name="Runs">The block's styled text, in order; empty for a block that carries no words.</param>
/// <param name="Level">For a <see cref="BlockKind.Heading"/>, its depth (1–6); for a list item, its nesting depth (0 at top level).</param>
/// <param name="Ordered">Whether this block sits in a numbered run rather than a bulleted one — meaningful for list items and their enclosing runs.</param>
public sealed record Block(BlockKind Kind, IReadOnlyList<TextRun> Runs, int Level = 0, bool Ordered = false)
{
    /// <summary>The block's text, its runs concatenated.</summary>
    public string Text => string.Concat(Runs.Select(r => r.Text));

    /// <summary>
    /// True when <see cref="Text"/> reads right-to-left, as judged by <c>Documents.IsRtl</c>, so a writer
    /// carrying a writing direction knows to seat this block right-to-left.
    /// </summary>
    public bool RightToLeft => Documents.IsRtl(Text);
}

/// <summary>
/// A converted document — the <see cref="Blocks"/> a converter read from an input format, ready to
/// be written out again, with <see cref="Title"/> as the document's own name when there is one (it may be null).
/// </summary>
/// <param name="Title">The document's own name, when one is known; otherwise null.</param>
/// <param name="Blocks">The ordered blocks of the document's body — each one kind of <see cref="BlockKind"/>, the file-format-neutral vocabulary every converter speaks.</param>
public sealed record DocModel(string? Title, IReadOnlyList<Block> Blocks);
