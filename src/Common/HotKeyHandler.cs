/*
 * Callers raise dial or SMS requests through the On methods, which pass sender and text on to the
 * matching event's subscribers; dial requests also carry where they came from.
 */
using System;
using System.Windows.Input;

namespace MUC.Common {
    public static class HotKeyHandler {
        public static event Action<object, HotKeySource, string> Click2DialHotKeyHook;

        public static void OnClick2DialHotKeyHook(object sender, HotKeySource hotKeySource, string text) {
            Click2DialHotKeyHook?.Invoke(sender, hotKeySource, text);
        }


        public static event Action<object, string> Click2SMSHotKeyHook;

        public static void OnClick2SMSHotKeyHook(object sender, string text) {
            Click2SMSHotKeyHook?.Invoke(sender, text);
        }

        public enum HotKeySource {
            ButtonPressed = 0,
            GlobalHotKeyPressed = 1,
            DragDrop = 2,
        }

        /// <summary>
        /// These are not readonly, so the shared default gestures can be replaced at runtime.
        /// </summary>
        public static KeyGesture Click2DialHotKey = new KeyGesture(Key.Q, ModifierKeys.Control);
        public static KeyGesture Click2SMSHotKey = new KeyGesture(Key.W, ModifierKeys.Control);
    }
}
