/*
 * Computes a reflected, table-driven 8-bit CRC; the default constructor uses polynomial 0xB1 with
 * initial value and final XOR 0. Because the register is a single byte, Add replaces it with the
 * table entry at register XOR input, with no shift. StartCalcComp and StartCalcStore restart the
 * register, process Count bytes, and compare with or store the single CRC byte at Offset+Count.
 */
namespace Teltavan.Crc
{
	public class Crc8R :ICrc
	{
		public const int SizeOf = 1;

		private byte m_Crc,m_InitVal,m_EndXor;
		private byte[] m_Tab;

		public Crc8R( byte Polynomial, byte InitVal, byte EndXor ) {
			m_Crc = m_InitVal = InitVal;
			m_EndXor = EndXor;
			m_Tab = new byte[256];
			uint i,j;
			int k;
			for( i=0; i<256; ++i ) {
				j = i;
				for( k=0; k!=8; ++k ) {
					if( (j & 0x01) != 0 ) {
						j = (j>>1) ^ Polynomial;
					} else {
						j = j >> 1;
					}
				}
				m_Tab[i] = (byte)j;
			}
		}

		public Crc8R() : this( 0xb1, 0, 0 ) {
		}

		public void Start() {
			m_Crc = m_InitVal;
		}

		public void Add( byte c ) {
			m_Crc = m_Tab[ m_Crc ^ c ];
		}
		public void Add( byte[] Bytes, int Offset, int Count ) {
			for( int i=0; i<Count; ++i ) {
				Add( Bytes[ Offset+i ] );
			}
		}
		// Returns Crc after Add() calls  ( Crc() can be called multiple times before Start() )
		public byte Crc() {
			return (byte)(m_Crc ^ m_EndXor);
		}

		public bool StartCalcComp( byte[] Bytes, int Offset, int Count ) {
			this.Start();
			int i = 0; while( i < Count ) { this.Add(Bytes[Offset+i++]); }
			byte x = Bytes[Offset+i];
			return ( x == this.Crc() );
		}
		public void StartCalcStore( byte[] Bytes, int Offset, int Count ) {
			this.Start();
			int i = 0; while( i < Count ) { this.Add(Bytes[Offset+i++]); }
			Bytes[Offset+i] = this.Crc();
		}
	}
}
