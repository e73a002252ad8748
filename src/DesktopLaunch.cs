using Microsoft.VisualBasic.ApplicationServices;
using System.Linq;

namespace PelnoFen
{
    /// <summary>单实例壳只路由一次性 Launch，不创建独立领域 Chat。</summary>
    internal sealed class DesktopLaunch : WindowsFormsApplicationBase
    {
        internal const string Scheme = "yonder-works";
        private const string RegistrationOwner = "PelnoFen.NativeChat";
        private Chat chat;

        internal DesktopLaunch() => IsSingleInstance = true;

        protected override void OnRun() => Chat.RunWindow(this);

        internal void Attach(Chat instance) { chat = instance; chat.ReceiveLaunch(CommandLineArgs); }

        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs args) {
            // A later launch does not steal focus; it only passes its arguments on.
            args.BringToForeground = false;
            // The arguments are copied before being queued, so the UI thread reads its own array
            // later.
            string[] captured = args.CommandLine.ToArray();
            // Arguments arriving before Attach sets chat are dropped.
            if (chat != null) System.Windows.Application.Current.Dispatcher.BeginInvoke((System.Action)(() => chat.ReceiveLaunch(captured)));
        }
    }
}
