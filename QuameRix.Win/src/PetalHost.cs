using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;

namespace QuameRix.Win;

/// <summary>
/// The invoker petal on Windows. This host makes it answer Invoke, so screen
/// readers report it as a button.
/// </summary>
internal sealed class PetalHost : Grid
{
    /// <summary>
    /// The action is captured once and handed to each automation peer, which runs it on Invoke.
    /// </summary>
    private readonly Action invoke;
    public PetalHost(Action invoke) { this.invoke = invoke; }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this, invoke);

    private sealed class Peer(PetalHost owner, Action run) : FrameworkElementAutomationPeer(owner), IInvokeProvider
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
        protected override string GetClassNameCore() => "Petal";

        /// <summary>
        /// Only the Invoke pattern is answered here; every other pattern falls back to the base
        /// peer.
        /// </summary>
        public override object? GetPattern(PatternInterface pattern)
            => pattern == PatternInterface.Invoke ? this : base.GetPattern(pattern);

        // UIA calls in on its own thread, so the action is posted to the dispatcher.
        public void Invoke() => Owner.Dispatcher.BeginInvoke(run);
    }
}
