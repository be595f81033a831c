/*
 * Named one-character strings used as icon glyphs. For example, WheelPages gives its "more" action
 * the MoreHorizontal value. Each name stands for the picture it selects, and the character draws
 * as that picture only in a font that maps it.
 */
namespace QuameRix.Core;

/// <summary>
/// These are const, so each value is copied into calling code when that code compiles. A changed
/// character takes effect only in callers that are rebuilt.
/// </summary>
public static class Icons
{
    public const string Image = "\uF489";
    public const string ImageMultiple = "\uE726";
    public const string DocumentPdf = "\uF3AD";
    public const string Document = "\uF379";
    public const string DocumentText = "\uE558";
    public const string Code = "\uF2F0";
    public const string MusicNote2 = "\uE855";
    public const string Video = "\uF84D";
    public const string VideoClip = "\uF850";
    public const string Gif = "\uF454";
    public const string ArrowMinimize = "\uF166";
    public const string ResizeImage = "\uF66D";
    /// <summary>
    /// Names describe the glyph, not a feature. Crop, Cut or Merge can serve any action that wants
    /// that picture, and a change here alters every such use at once.
    /// </summary>
    public const string Crop = "\uF331";
    public const string ArrowRotateClockwise = "\uF186";
    public const string Cut = "\uF33B";
    public const string Wand = "\uEE38";
    public const string ScanText = "\uEA66";
    public const string Copy = "\uF32C";
    public const string LocationOff = "\uE78A";
    public const string Pen = "\uE8D8";
    public const string EyeOff = "\uE5F6";
    public const string ColorBackground = "\uF2F8";
    public const string CircleHalfFill = "\uF2BE";
    public const string Signature = "\uF6DD";
    public const string Merge = "\uF53E";
    public const string SplitVertical = "\uEB61";
    public const string NumberSymbol = "\uF57E";
    public const string Rename = "\uF66A";
    public const string FolderZip = "\uF436";
    public const string FolderOpen = "\uF42F";
    public const string Share = "\uF6B0";
    public const string PhoneLaptop = "\uF5EB";
    public const string Link = "\uF4E5";
    public const string ArrowDownload = "\uF151";
    public const string ClosedCaption = "\uF2E3";
    public const string Star = "\uF710";
    public const string Checkmark = "\uF295";
    public const string ErrorCircle = "\uF3F2";
    public const string Info = "\uF4A4";
    public const string Dismiss = "\uF36A";
    public const string ChevronUp = "\uF2B7";
    public const string ChevronDown = "\uF2A4";
    public const string SlideText = "\uF6EC";
    public const string DocumentTable = "\uE54C";
    public const string Speaker2 = "\uEB43";
    public const string ArrowTrendingDown = "\uE11B";
    public const string TextT = "\uED64";
    public const string Settings = "\uF6AA";
    public const string ClipboardPaste = "\uF2D6";
    public const string History = "\uF47F";
    /// <summary>
    /// Each name has its own constant. Two names may hold the same character without conflict, but
    /// one name cannot hold two.
    /// </summary>
    public const string Pause = "\uF5A2";
    public const string Play = "\uF606";
    public const string Stop = "\uF72B";
    public const string Delete = "\uF34D";
    public const string CalendarClock = "\uF21E";
    public const string Power = "\uF60F";
    public const string Timer = "\uF827";
    public const string Gauge = "\uF4C8";
    public const string Apps = "\uF134";
    public const string Folder = "\uF419";
    public const string Globe = "\uF45B";
    public const string Key = "\uF4B7";
    public const string ShieldCheckmark = "\uEAC9";
    public const string WeatherMoon = "\uF87E";
    public const string ArrowClockwise = "\uF13E";
    public const string Desktop = "\uF35A";
    public const string Pin = "\uF602";
    public const string Sparkle = "\uEB34";
    public const string Add = "\uF10A";
    public const string Filter = "\uF407";
    public const string Search = "\uF690";
    public const string List = "\uF4EE";
    public const string ArrowUp = "\uF19C";
    public const string ArrowDown = "\uF149";
    public const string MoreHorizontal = "\uE825";
    public const string Open = "\uF583";
    public const string DocumentOnePage = "\uF39A";
    public const string Table = "\uF75E";
}
