/*
 * Serializable value types pairing a Maximized flag with a Point location or a full Rectangle.
 */
namespace Teltavan.Structs {
    using System;
    using System.Drawing;

    [Serializable]
    public struct FormStateFix {
        public bool Maximized;
        public Point Location;
    }

    [Serializable]
    public struct FormStateSize {
        public bool Maximized;
        public Rectangle Rectangle;
    }
}
