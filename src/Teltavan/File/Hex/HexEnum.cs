/*
 * Three values, HEX8, HEX16 and HEX32, numbered 0 to 2.
 */
namespace Teltavan.File.Hex {
    public enum HexEnum {
        HEX8 = 0,
        HEX16 = 1,
        HEX32 = 2
    }
}
