/*
 * Carries a HotKey value in two forms: as read-only event data for handlers, and inside an
 * exception that keeps the message, an optional inner exception and the key.
 */
using System;
using System.Runtime.Serialization;

namespace Microsoft.Win32.GlobalHotKeyHook {
    public class HotKeyEventArgs : EventArgs {
        public HotKey HotKey { get; private set; }

        public HotKeyEventArgs(HotKey hotKey) {
            HotKey = hotKey;
        }
    }

    [Serializable]
    public class HotKeyAlreadyRegisteredException : Exception {
        public HotKey HotKey { get; private set; }

        public HotKeyAlreadyRegisteredException(string message, HotKey hotKey)
            : base(message) {
            HotKey = hotKey;
        }

        public HotKeyAlreadyRegisteredException(string message, HotKey hotKey, Exception inner)
            : base(message, inner) {
            HotKey = hotKey;
        }

        /// <summary>
        /// Only the base state is read back here, so HotKey stays at its default after
        /// deserialization.
        /// </summary>
        protected HotKeyAlreadyRegisteredException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
