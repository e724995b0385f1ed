/*
 * Computes a reflected, table-driven CRC-16 that feeds bits least significant first, by default
 * with initial value and final XOR 0xFFFF. Start resets the register, Add shifts it right by a
 * byte per input byte, and Crc XORs it with m_EndXor. StartCalcComp and StartCalcStore restart the
 * register and then compare with, or store, two little-endian bytes after the data.
 */
namespace Teltavan.Crc
{
	public class Crc16R :ICrc
	{
		public const int SizeOf = 2;

		private ushort m_Crc,m_InitVal,m_EndXor;
		private ushort[] m_Tab;

		/// Polynomial: 0x8408 == reflected x16+x12+x5+1
		public Crc16R( ushort Polynomial, ushort InitVal, ushort EndXor ) {
			m_Crc = m_InitVal = InitVal;
			m_EndXor = EndXor;
			m_Tab = new ushort[256];
			uint i,j;
			int k;
			for( i=0; i<256; ++i ) {
				j = i;
				for( k=0; k!=8; ++k ) {
					if( (j & 0x0001) != 0 ) {
						j = (j>>1) ^ Polynomial;
					} else {
						j = j >> 1;
					}
				}
				m_Tab[i] = (ushort)j;
			}
		}

		// Standard: x16+x12+x5+1, init 0xFFFF, xor 0xFFFF, Reflected: 0x8408
		public Crc16R() : this( 0x8408, 0xffff, 0xffff ) {
		}

		public void Start() {
			m_Crc = m_InitVal;
		}

		public void Add( byte c ) {
			// The low byte of the register XOR the input indexes the table. With the defaults and
			// no bytes added, Crc returns 0xFFFF ^ 0xFFFF = 0.
			m_Crc = (ushort)( (m_Crc >> 8) ^ m_Tab[ (m_Crc ^ c) & 0xff ] );
		}

		public void Add( byte[] Bytes, int Offset, int Count ) {
			for( int i = 0; i < Count; ++i ) { Add( Bytes[ Offset + i ] ); }
		}

		// Returns Crc after Add() calls  ( Crc() can be called multiple times before Start() )
		public ushort Crc() {
			return (ushort)(m_Crc ^ m_EndXor);
		}

		public bool StartCalcComp( byte[] Bytes, int Offset, int Count ) {
			this.Start();
			int i = 0; while( i < Count ) { this.Add(Bytes[Offset+i++]); }
			ushort x = (ushort)( Bytes[Offset+i] | (Bytes[Offset+i+1]<<8) );
			return ( x == this.Crc() );
		}
		public void StartCalcStore( byte[] Bytes, int Offset, int Count ) {
			this.Start();
			int i = 0; while( i < Count ) { this.Add(Bytes[Offset+i++]); }
			ushort us = this.Crc();
			Bytes[Offset+i  ] = (byte)(us);
			Bytes[Offset+i+1] = (byte)(us>>8);
		}
	}
}
