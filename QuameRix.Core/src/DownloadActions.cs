using System;
using System.Collections.Generic;
using System.Linq;

namespace QuameRix.Core;

/// <summary>
/// The five download actions of the wheel, with their <c>dl.*</c> ids. They are the same
/// for every service, except that the subtitles action is offered only for YouTube links.
/// </summary>
public static class DownloadActions
{
    /// <summary>
    /// Keeps the order of All; every action but dl.subs passes for any link, so a non-YouTube link
    /// gets four actions.
    /// </summary>
    public static IReadOnlyList<ToolAction> For(string link) =>
        All.Where(a => a.Id != "dl.subs" || Links.Service(link) == "youtube").ToArray();

    /// <summary>
    /// Also maps dl.max, which All never offers; any id outside these six throws, so ids must match
    /// All exactly.
    /// </summary>
    public static DownloadKind Kind(string actionId) => actionId switch
    {
        "dl.video" => DownloadKind.Video,
        "dl.mp3" => DownloadKind.Mp3,
        "dl.audio" => DownloadKind.AudioOriginal,
        "dl.subs" => DownloadKind.Subtitles,
        "dl.thumb" => DownloadKind.Thumbnail,
        "dl.max" => DownloadKind.VideoMax,
        _ => throw new ArgumentException(actionId),
    };

    public static readonly IReadOnlyList<ToolAction> All =
    [
        new ToolAction("dl.video", WheelMode.Download, "dl.video", Icons.VideoClip, _ => true, 10, null, EditorKind.None, true),
        new ToolAction("dl.mp3", WheelMode.Download, "dl.mp3", Icons.MusicNote2, _ => true, 20, null, EditorKind.None, true),
        new ToolAction("dl.audio", WheelMode.Download, "dl.audio", Icons.Speaker2, _ => true, 30, null, EditorKind.None, true),
        new ToolAction("dl.subs", WheelMode.Download, "dl.subs", Icons.ClosedCaption, _ => true, 40, null, EditorKind.None, true),
        new ToolAction("dl.thumb", WheelMode.Download, "dl.thumb", Icons.Image, _ => true, 50, null, EditorKind.None, true),
    ];
}
