using Microsoft.VisualBasic.ApplicationServices;
using Microsoft.Win32;
using System;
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

        protected override void OnRun() { RegisterScheme(); Chat.RunWindow(this); }

        /// <summary>
        /// Registers the link scheme for the current user so a browser link starts this exe with the
        /// link as its one argument. A key that another program owns is left alone; ours is rewritten
        /// only when the exe moved. Registry errors do not stop the start.
        /// </summary>
        internal static void RegisterScheme() {
            try {
                string command = "\"" + System.Reflection.Assembly.GetEntryAssembly().Location + "\" \"%1\"";
                using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + Scheme)) {
                    if (existing != null && (existing.GetValue("Owner") as string != RegistrationOwner || existing.OpenSubKey(@"shell\open\command")?.GetValue("") as string == command)) return;
                }
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme)) {
                    key.SetValue("", "URL:" + Scheme); key.SetValue("URL Protocol", ""); key.SetValue("Owner", RegistrationOwner);
                    using (RegistryKey open = key.CreateSubKey(@"shell\open\command")) open.SetValue("", command);
                }
            } catch (Exception) { }
        }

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
