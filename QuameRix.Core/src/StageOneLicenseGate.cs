/*
 * Allows every action id, because IsAllowed always returns true.
 */
namespace QuameRix.Core;

public sealed class StageOneLicenseGate : ILicenseGate
{
    public bool IsAllowed(string actionId) => true;
}
