namespace EVVETIA {
    using System;

    public static class Keyb {
        public static void Flush() {
            while (Console.KeyAvailable) {
                Console.ReadKey(true);
            }
        }

        public static bool FlushIsEsc() {
            bool flag = false;
            while (Console.KeyAvailable) {
                if (Console.ReadKey(true).Key == ConsoleKey.Escape) {
                    flag = true;
                }
            }
            return flag;
        }

        public static bool GetIsAny() {
            if (!Console.KeyAvailable) {
                return false;
            }
            Console.ReadKey(true);
            return true;
        }

        public static int GetAsInt() {
            if (!Console.KeyAvailable) {
                return 0;
            }
            ConsoleKeyInfo info = Console.ReadKey(true);
            int num = Convert.ToInt32(char.ToUpperInvariant(info.KeyChar));
            if (num == 0) {
                num = -1 - Convert.ToInt32(info.Key);
            }
            return num;
        }
    }
}
