using QuameRix.Core;

namespace QuameRix.Win;

/// <summary>Where updates come from, how often they are looked for, and how the staged setup is run.</summary>
internal static class UpdateConfig
{
    /// <summary>The service root: <see cref="UpdateLogic.CheckUri"/> appends the update path itself.</summary>
    public static readonly Uri Api = LicenseConfig.Root;

    /// <summary>The first check waits until startup has settled.</summary>
    public static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(2);

    /// <summary>Every later check, for as long as the app runs.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);

    /// <summary>A silent install for the signed-in user with no prompts and no reboot. /RELAUNCH asks the setup to
    /// start the app again when it has finished, as after "Restart now"; an update applied on quit leaves it closed.</summary>
    public static string SetupArguments(bool relaunch)
        => "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CURRENTUSER" + (relaunch ? " /RELAUNCH" : "");
}
