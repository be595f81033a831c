/*
 * Plain value sets shared across the core library. Only Modifiers gives its members explicit
 * numbers, so every other member's value is its position in declaration order.
 */
namespace QuameRix.Core;

public enum AfterQueue
{
    Nothing,
    Sleep,
    Shutdown,
    ExitApp,
}

public enum BlockKind
{
    Paragraph,
    Heading,
    ListItem,
    Quote,
    Code,
}

public enum Category
{
    General,
    Video,
    Music,
    Documents,
    Programs,
    Compressed,
    Images,
}

public enum CompressionStrength
{
    Lossless,
    Balanced,
    Strong,
}

public enum DownloadKind
{
    Video,
    Mp3,
    AudioOriginal,
    Subtitles,
    Thumbnail,
    VideoMax,
}

public enum EditorKind
{
    None,
    Crop,
    Redact,
    Annotate,
}

/// <summary>
/// Inserting or reordering members in any enum without explicit values changes the number of each
/// member after the change. That matters wherever those numbers are stored or compared.
/// </summary>
public enum FileKind
{
    Image,
    Pdf,
    Zip,
    Document,
    Audio,
    Video,
    Other,
}

public enum GateVerdict
{
    Allowed,
    Killed,
    Locked,
    NoFreeActionsLeft,
}

public enum JobState
{
    Queued,
    Running,
    Paused,
    Completed,
    Failed,
}

public enum LicenseState
{
    None,
    Active,
    Expired,
    Inactive,
    Invalid,
}

/// <summary>
/// Each member is a distinct power of two, so keys combine bitwise: Shift | Ctrl is 5. None, at 0,
/// means no modifier is held.
/// </summary>
[Flags]
public enum Modifiers
{
    None = 0,
    Shift = 1,
    Alt = 2,
    Ctrl = 4,
}

public enum OptionKind
{
    Choice,
    Number,
    Text,
    Toggle,
}

public enum OrbEdge
{
    Left,
    Right,
    Top,
    Bottom,
}

public enum PollState
{
    Pending,
    SlowDown,
    Approved,
    Denied,
    Expired,
}

public enum WheelMode
{
    Convert,
    Tools,
    Share,
    Download,
}
