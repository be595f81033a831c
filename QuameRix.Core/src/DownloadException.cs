using System;

namespace QuameRix.Core;

/// <summary>
/// A failure of the media download path. <see cref="Code"/> is the error code (resolved
/// to a translated sentence); <see cref="Text"/> is the message that came with it.
/// </summary>
public sealed class DownloadException : Exception
{
    /// <summary>
    /// text is both the base message and Text, so Message and Text are always equal; without
    /// text, both are the code.
    /// </summary>
    public DownloadException(string code, string? text = null) : base(text ?? code)
    {
        Code = code;
        Text = text ?? code;
    }

    public string Code { get; }
    public string Text { get; }
}
