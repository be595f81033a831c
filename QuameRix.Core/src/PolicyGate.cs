namespace QuameRix.Core;

/// <summary>Whether an action may run under the current policy, licence and free allowance.</summary>
public static class PolicyGate
{
    /// <summary>
    /// In this order: a feature the policy kills is Killed for everyone; one the free plan's
    /// flags switch off is Locked unless Pro; Pro and the always-free actions run; the rest run
    /// while the day's free allowance lasts.
    /// </summary>
    public static GateVerdict Decide(PolicyDocument policy, string actionId, bool isPro, int tasteLeft)
    {
        if (policy.KilledFeatures.Contains(actionId)) return GateVerdict.Killed;
        if (!isPro && policy.Plans.TryGetValue("free", out var free)
            && free.Features.TryGetValue(actionId, out var on) && !on) return GateVerdict.Locked;
        if (isPro || LicenseConfig.Free.Contains(actionId)) return GateVerdict.Allowed;
        return tasteLeft > 0 ? GateVerdict.Allowed : GateVerdict.NoFreeActionsLeft;
    }
}
