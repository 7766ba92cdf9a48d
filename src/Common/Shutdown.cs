/*
 * Records why a WPF window is closing by reading its raw window messages; Reason holds the last
 * cause seen and starts as EndTask.
 */
namespace Microsoft.Win32 {
    using System;
    using System.Windows;
    using System.Windows.Interop;

    public static class Win32CloseReason {
        public static CloseReason Reason { get; set; }

        public enum CloseReason {
            EndTask,
            Logoff,
            User
        }

        public static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            switch (msg) {
                case 0x11:
                case 0x16:
                    Reason = CloseReason.Logoff;
                    break;

                case 0x0112:
                    // Masking off the low four bits makes every value from 0xF060 through 0xF06F
                    // count as a user close.
                    if ((((int)wParam) & 0xFFF0) == 0xF060) {
                        Reason = CloseReason.User;
                    }
                    break;
            }
            return IntPtr.Zero;
        }

        public static void HookForCloseReason(Window window) {
            // This is null before the window has a presentation source, so hook only after its
            // handle exists.
            HwndSource hwndSource = (HwndSource)PresentationSource.FromDependencyObject(window);
            hwndSource?.AddHook(WndProc);
        }
    }
}
