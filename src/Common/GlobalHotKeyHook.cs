namespace Microsoft.Win32.GlobalHotKeyHook {
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Interop;

    /// <summary>
    /// A system-wide hot key: a key with its modifiers.
    /// </summary>
    public class HotKey {
        public HotKey() { }

        public HotKey(Key key, ModifierKeys modifiers, bool enabled) {
            Key = key;
            Modifiers = modifiers;
            Enabled = enabled;
        }

        public Key Key { get; private set; }
        public ModifierKeys Modifiers { get; private set; }
        public bool Enabled { get; private set; }

        public event EventHandler<HotKeyEventArgs> HotKeyPressed;

        internal void OnHotKeyPressed() {
            HotKeyPressed?.Invoke(this, new HotKeyEventArgs(this));
        }
    }

    /// <summary>
    /// Registers hot keys with Windows for a window and raises HotKeyPressed when one of them is pressed.
    /// </summary>
    public class HotKeyHost : IDisposable {
        private const int WM_HOTKEY = 0x0312;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private readonly HwndSource _hwndSource;
        private readonly Dictionary<int, HotKey> _hotKeys = new Dictionary<int, HotKey>();
        private int _nextId;

        public HotKeyHost(Window window) {
            _hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
            _hwndSource.AddHook(WndProc);
        }

        public void AddHotKey(HotKey hotKey) {
            // Ids start at 1 and are never reused, even when registration fails.
            int id = ++_nextId;
            uint vk = (uint)KeyInterop.VirtualKeyFromKey(hotKey.Key);
            // The ModifierKeys values for Alt, Control, Shift and Windows match the Win32 MOD_
            // flags, so the cast passes them through unchanged.
            if (!RegisterHotKey(_hwndSource.Handle, id, (uint)hotKey.Modifiers, vk)) {
                throw new HotKeyAlreadyRegisteredException("Hot key " + hotKey.Modifiers + "+" + hotKey.Key + " is taken", hotKey);
            }
            // The key is stored only after Windows accepts it, so WndProc and Dispose see only
            // registered ids.
            _hotKeys.Add(id, hotKey);
        }

        public void RemoveHotKey(HotKey hotKey) {
            foreach (var pair in _hotKeys) {
                if (pair.Value == hotKey) {
                    UnregisterHotKey(_hwndSource.Handle, pair.Key);
                    // Returning at once avoids the exception from continuing a foreach over a
                    // changed dictionary.
                    _hotKeys.Remove(pair.Key);
                    return;
                }
            }
        }

        public void Dispose() {
            foreach (var id in _hotKeys.Keys) {
                UnregisterHotKey(_hwndSource.Handle, id);
            }
            _hotKeys.Clear();
            _hwndSource.RemoveHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            HotKey hotKey;
            // wParam carries the id given to RegisterHotKey. A disabled hot key stays registered,
            // but its message is left unhandled.
            if (msg == WM_HOTKEY && _hotKeys.TryGetValue(wParam.ToInt32(), out hotKey) && hotKey.Enabled) {
                hotKey.OnHotKeyPressed();
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}
