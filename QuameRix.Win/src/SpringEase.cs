/*
 * Eases WPF animations with the Core spring at fixed arguments 0.66 and 1.9. CreateInstanceCore
 * keeps Freezable clones as spring eases.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace QuameRix.Win;

/// <summary>WPF binding of the shared spring.</summary>
internal sealed class SpringEase : EasingFunctionBase
{
    protected override double EaseInCore(double normalizedTime)
        => QuameRix.Core.Motion.Spring(normalizedTime, 0.66, 1.9);
    protected override Freezable CreateInstanceCore() => new SpringEase();
}
