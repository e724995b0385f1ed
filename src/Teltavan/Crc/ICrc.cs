/*
 * Interface for an accumulator fed one byte or a range of an array.
 */
namespace Teltavan.Crc {
    public interface ICrc {
        void Add(byte c);

        void Add(byte[] Bytes, int Offset, int Count);
    }
}
