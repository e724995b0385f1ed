/*
 * Enumerations for serial settings, line status and connection kinds. CE and MS are [Flags], so
 * their values combine bitwise, as Cts | Dsr gives 48. Values are explicit and some are not
 * contiguous, so integer casts depend on them exactly.
 */
namespace Teltavan.Serial {
    using System;

    [Flags]
    public enum CE {
        RxOver = 1,
        Overrun = 2,
        RxParity = 4,
        Frame = 8,
        Break = 16
    }

    public enum DtrCtrl {
        Disable = 0,
        Enable = 1,
        Handshake = 2
    }

    [Flags]
    public enum MS {
        Cts = 16,
        Dsr = 32,
        Ring = 64,
        Dcd = 128
    }

    public enum Parity {
        None = 0,
        Odd = 1,
        Even = 2,
        Mark = 3,
        Space = 4
    }

    public enum RtsCtrl {
        Disable = 0,
        Enable = 1,
        Handshake = 2,
        Toggle = 3
    }

    public enum SerialType {
        None = 0,
        ComNet = 1,
        ComAlt = 2,
        Tcp = 3,
        Udp = 4
    }

    public enum Signal {
        RtsOn = 3,
        RtsOff = 4,
        DtrOn = 5,
        DtrOff = 6,
        BreakOn = 8,
        BreakOff = 9
    }

    /// <summary>
    /// One5 is 1 and Two is 2, so numeric order differs from declaration order.
    /// </summary>
    public enum StopBits {
        One = 0,
        Two = 2,
        One5 = 1
    }
}
