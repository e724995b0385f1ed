namespace EVVETIA {
    // Key codes as Keyb.GetAsInt returns them.
    public enum KeybKeys {
        /// <summary>
        /// Ctrl+A arrives as KeyChar 0x01, which uppercasing leaves as it is.
        /// </summary>
        CtrlA = 0x01,
        Escape = 0x1B
    }
}
