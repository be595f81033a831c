namespace QuameRix.Core;

/// Which animation effects are enabled.
public readonly record struct MotionPlan(bool Animate, bool Glass, bool Pulse);

/// Motion timings and policy; animation follows the OS settings.
public static class Motion
{
    public const int BloomMilliseconds = 450;
    public const int StaggerMilliseconds = 35;
    public const int HoverMilliseconds = 150;
    public const double HoverScale = 1.07;
    public const double BloomStartScale = 0.5;
    public const double BloomStartRotation = -12;
    public const int PulseMilliseconds = 2400;
    /// <summary>
    /// ARGB with full alpha.
    /// </summary>
    public const uint SelectedColor = 0xFF34D399;
    public const byte SelectedAlpha = 140;

    /// A calm underdamped response; the finish is intentionally clamped so hover and commands resolve fast.
    public static double Spring(double t, double damping = 0.66, double frequency = 1.9)
    {
        if (t <= 0) return 0;
        if (t >= 1) return 1;
        double omega = 2 * Math.PI * frequency;
        double damped = omega * Math.Sqrt(1 - damping * damping);
        double eased = 1 - Math.Exp(-damping * omega * t) * (Math.Cos(damped * t) + damping * omega / damped * Math.Sin(damped * t));
        // Over the last 10 % the curve is blended linearly to exactly 1, so t = 1 has no overshoot
        // or jump.
        return t > 0.9 ? eased + (1 - eased) * ((t - 0.9) / 0.1) : eased;
    }

    /// Long lists cannot wait seconds for the opening; lists over 12 items get a shorter step.
    public static int StaggerDelay(int index, int count)
    {
        if (index <= 0 || count <= 1) return 0;
        // The whole cascade stays near 420 ms; 30 items give 14 ms steps, and from 35 items the 12
        // ms floor applies.
        int step = count <= 12 ? StaggerMilliseconds : Math.Max(12, 420 / count);
        return index * step;
    }

    /// <summary>
    /// High contrast turns off all effects; battery saver only stops the pulse.
    /// </summary>
    public static MotionPlan Plan(bool animationsEnabled, bool transparencyEnabled, bool highContrast, bool batterySaver) =>
        new(animationsEnabled && !highContrast, transparencyEnabled && !highContrast, animationsEnabled && !highContrast && !batterySaver);
}
