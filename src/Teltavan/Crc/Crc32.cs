/*
 * Computes a reflected, table-driven 32-bit CRC in class Crc32R; by default the initial value and
 * final XOR are both 0xFFFFFFFF. Each table entry is a byte value shifted right through eight
 * polynomial steps. Add indexes the table with the low register byte XOR the input and shifts the
 * register right by eight. StartCalcComp and StartCalcStore restart the register, process Count
 * bytes, and compare with or write the CRC as four little-endian bytes after them.
 */
namespace Teltavan.Crc
{
	public class Crc32R :ICrc
	{
		public const int SizeOf = 4;

		private uint m_Crc,m_InitVal,m_EndXor;
		private uint[] m_Tab;

		/// Polynomial: 0xEDB88320 == PKZIP/ZModem standard
		public Crc32R( uint Polynomial, uint InitVal, uint EndXor ) {
			m_Crc = m_InitVal = InitVal;
			m_EndXor = EndXor;
			m_Tab = new uint[256];
			uint i,j;
			int k;
			for( i=0; i<256; ++i ) {
				j = i;
				for( k=0; k!=8; ++k ) {
					if( (j & 0x00000001) == 0x00000001 ) {
						j = (j>>1) ^ Polynomial;
					} else {
						j = j >> 1;
					}
				}
				m_Tab[i] = j;
			}
		}

		// Standard: 0xEDB88320, init 0xFFFFFFFF, xor 0xFFFFFFFF
		public Crc32R() : this( 0xedb88320, 0xffffffff, 0xffffffff ) {
		}

		public void Start() {
			m_Crc = m_InitVal;
		}

		public void Add( byte c ) {
			m_Crc = (uint)( (m_Crc >> 8) ^ m_Tab[ (m_Crc ^ c) & 0xff ] );
		}
		public void Add( byte[] Bytes, int Offset, int Count ) {
			for( int i = 0; i < Count; ++i ) { Add( Bytes[ Offset + i ] ); }
		}
		// Returns Crc after Add() calls  ( Crc() can be called multiple times before Start() )
		public uint Crc() {
			return m_Crc ^ m_EndXor;
		}

		public bool StartCalcComp( byte[] Bytes, int Offset, int Count ) {
			this.Start();
			int i = 0; while( i < Count ) { this.Add(Bytes[Offset+i++]); }
			// Needs Offset+Count+4 bytes; for example, the stored bytes 0x78, 0x56, 0x34, 0x12 are
			// read as 0x12345678.
			uint x = Bytes[Offset+i] | ((uint)Bytes[Offset+i+1]<<8) | ((uint)Bytes[Offset+i+2]<<16) | ((uint)Bytes[Offset+i+3]<<24);
			return ( x == this.Crc() );
		}
		public void StartCalcStore( byte[] Bytes, int Offset, int Count ) {
			this.Start();
			int i = 0; while( i < Count ) { this.Add(Bytes[Offset+i++]); }
			uint ui = this.Crc();
			Bytes[Offset+i  ] = (byte)(ui);
			Bytes[Offset+i+1] = (byte)(ui>>8);
			Bytes[Offset+i+2] = (byte)(ui>>16);
			Bytes[Offset+i+3] = (byte)(ui>>24);
		}
	}
}
