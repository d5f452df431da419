using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Threading;

namespace PrineTo.UI.ArenaClassic
{
    // `Button` so the accessible control has both the Windows type and the common
    // Invoke pattern expected by assistive technology.
    internal sealed class ArenaButtonPeer : FrameworkElementAutomationPeer, IInvokeProvider
    {
        private readonly Action invoke;
        private readonly Func<bool> available;

        internal ArenaButtonPeer(FrameworkElement owner, Action invoke, Func<bool> available)
            : base(owner)
        {
            this.invoke = invoke;
            this.available = available;
        }

        protected override string GetClassNameCore()
        {
            return "Button";
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.Button;
        }

        protected override bool IsEnabledCore()
        {
            // Also disabled while available() returns false, which makes Invoke throw.
            return base.IsEnabledCore() && available();
        }

        public override object GetPattern(PatternInterface pattern)
        {
            // Adds only the Invoke pattern; the base peer supplies every other pattern.
            return pattern == PatternInterface.Invoke ? this : base.GetPattern(pattern);
        }

        public void Invoke()
        {
            // A disabled element must reject Invoke with ElementNotEnabledException.
            if (!IsEnabled())
                throw new ElementNotEnabledException();

            // Provider methods can be called outside WPF's dispatcher. Marshal
            // the same metadata refresh and command path as a primary click.
            Owner.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // Re-checked on the dispatcher because the button may have been hidden or disabled
                // after the request was queued.
                if (Owner.IsVisible && IsEnabled())
                    invoke();
            }));
        }
    }
}
