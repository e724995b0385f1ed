/*
 * Console keyboard helpers that never wait: each returns at once when no key is buffered, and
 * every key read is intercepted so it is not echoed. FlushIsEsc keeps reading after an Escape, so
 * the buffer always ends empty.
 */
namespace EVVETIA {
    using System;

    public static class Keyb {
        public static void Flush() {
            while (Console.KeyAvailable) {
                Console.ReadKey(true);
            }
        }

        public static bool FlushIsEsc() {
            bool isEsc = false;
            while (Console.KeyAvailable) {
                if (Console.ReadKey(true).Key == ConsoleKey.Escape) {
                    isEsc = true;
                }
            }
            return isEsc;
        }

        public static bool GetIsAny() {
            if (!Console.KeyAvailable) {
                return false;
            }
            Console.ReadKey(true);
            return true;
        }

        /// <summary>
        /// Returns 0 for no key, else the upper-cased character code; keys without a character give
        /// -1 minus their ConsoleKey value, so F1 (112) gives -113.
        /// </summary>
        public static int GetAsInt() {
            if (!Console.KeyAvailable) {
                return 0;
            }
            ConsoleKeyInfo key = Console.ReadKey(true);
            int code = Convert.ToInt32(char.ToUpperInvariant(key.KeyChar));
            if (code == 0) {
                code = -1 - Convert.ToInt32(key.Key);
            }
            return code;
        }
    }
}
