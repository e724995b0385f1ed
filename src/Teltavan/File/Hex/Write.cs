namespace Teltavan.File.Hex
{
	#pragma warning disable 219

	public class Write
	{
		public class MemArea
		{
			public uint   Start;
			public uint   Stop;
			public uint   Offset;
			public uint   Position;
			public byte[] Bytes;
		}

		// We get the bytes to write from user's program.
		// We need the MemAreas in this module, but user's program does not
		// need this information. That is why different class is defined
		// for MemAreas.
		private Txt tsDst;
		private MemArea[] MemAreas;

		private HexEnum HexType;
		private HexStringBuilder HexStrBuild;
		private uint AddressBase;
		private uint Checksum;

		// Constructor:
		public Write(Txt FileTxtStream, MemArea[] MemoryAreas)
		{
			this.tsDst = FileTxtStream;
			this.MemAreas = MemoryAreas;
			this.HexStrBuild = new HexStringBuilder(2048);
		}

		// Start the HEX writing.
		public void Start(HexEnum IntelHexType, bool DoReduce, byte ReduceValue)
		{
			this.HexType = IntelHexType;
			// No masked address equals this value, so the first data line always emits an address
			// record first.
			this.AddressBase = 0xffffffff;

			// Loop all memory areas:
			foreach(MemArea area in MemAreas)
			{
				uint areaStart  = area.Start;
				uint areaStop   = area.Stop;
				uint areaOffset = area.Offset;
				byte[] areaBytes = area.Bytes;
				uint currentAdr = area.Position;

				// Count of bytes in this area:
				int bytesCount = ((int)areaStop - (int)areaStart) + 1;

				// Each pass covers at most 64 bytes and never crosses a 64 KiB boundary. At
				// 0x1FFF0 only 0x10 bytes fit before 0x20000.
				while(bytesCount > 0)
				{
					// Normally we write up to 64 bytes per hex line:
					int lineBytesCount = bytesCount > 64 ? 64 : bytesCount;

					// A line ends at the next 64 KiB boundary, where the address base changes:
					if((uint)lineBytesCount > 0x10000 - (currentAdr & 0xffff))
						lineBytesCount = (int)(0x10000 - (currentAdr & 0xffff));

					// But, because we can fill areas with one constant
					// value to reduce size of output, this loop will
					// change line length and line start:
					bytesCount -= lineBytesCount;

					// Next line will start at plus this line length:
					uint nextAdr = currentAdr + (uint)lineBytesCount;
					// Both next positions are taken before trimming, so trimming only shortens
					// this record and never shifts later ones.
					uint nextOfs = areaOffset + (uint)lineBytesCount;

					// Check for the reduce area value:
					if(DoReduce)
					{
						// Skip initial part of the line:
						while(lineBytesCount > 0 &&
						      areaBytes[areaOffset] == ReduceValue)
						{
							// Only leading and trailing runs of ReduceValue are dropped, and equal
							// bytes inside the line are still written. A line made entirely of
							// ReduceValue emits nothing.
							areaOffset++;
							currentAdr++;
							lineBytesCount--;
						}

						// Skip trailing part of the line:
						for(uint tailOffset = areaOffset + (uint)lineBytesCount - 1;
						    lineBytesCount > 0 &&
						    areaBytes[tailOffset] == ReduceValue;
						    tailOffset--, lineBytesCount--)
						{
						}
					}

					// Output this line if we have some data to write:
					if(lineBytesCount > 0)
					{
						OutputHexLine(currentAdr, (uint)lineBytesCount, areaBytes, areaOffset);
					}

					// Now move to next line:
					currentAdr = nextAdr;
					areaOffset = nextOfs;
				}
			}

			// End of HEX file:
			HexBegin();
			// End-of-file record: its bytes sum to 1, so the line is ":00000001FF".
			HexVal2(0);
			HexVal4(0x0000);
			HexVal2(1);
			HexEnd();
		}

		// Output one data line:
		private void OutputHexLine(uint Address, uint Length, byte[] Bytes, uint Offset)
		{
			// Check if we need to output new high address:
			if(this.AddressBase > 0xffffffff ||
			   this.AddressBase != (Address & 0x7fff0000))
			{
				// The address record must come before the data line, because that line holds only
				// a 16-bit address relative to the base.
				SetAddressBase(Address);
			}

			// Write one data line:
			HexBegin();
			HexVal2(Length);
			// Only the low 16 bits are written; the base record supplies the rest.
			HexVal4(Address);
			HexVal2(0x00);
			for(uint i=0; i < Length; i++)
			{
				HexVal2(Bytes[Offset++]);
			}
			HexEnd();
		}

		// This function is called when address high word is changed:
		private void SetAddressBase(uint Address)
		{
			// HEX32 writes the upper 16 bits in a type 04 record, so 0x00020000 gives 0002.
			this.AddressBase = Address & 0xffff0000;
			if(this.HexType == HexEnum.HEX32)
			{
				uint msw = (this.AddressBase >> 16) & 0xffff;
				HexBegin();
				HexVal2(2);		// Data byte count.
				HexVal4(0x0000);	// Unused address field.
				HexVal2(4);		// This is MSW record.
				HexVal4(msw);
				HexEnd();
			}
			else if(this.HexType == HexEnum.HEX16)
			{
				// HEX16 writes a type 02 segment, which is the base divided by 16: 0x00020000
				// gives 0x2000. Bases from 0x00100000 upward need a segment above 0xFFFF and
				// cannot be expressed.
				uint xxx = (this.AddressBase >> 4) & 0x0fffffff;
				if((xxx & 0xffff0000) != 0x00000000)
				{
					throw new UserException("Too high addresses for HEX16, use HEX32 instead.");
				}
				HexBegin();
				HexVal2(2);
				HexVal4(0x0000);
				HexVal2(2);
				HexVal4(xxx);
				HexEnd();
			}
			else if(this.HexType == HexEnum.HEX8)
			{
				// HEX8 has no address record, so only the first 64 KiB can be written.
				if((this.AddressBase & 0xffff0000) != 0x00000000)
				{
					throw new UserException("Too high addresses for HEX8, use HEX16 or HEX32 instead.");
				}
			}
			else
			{
				throw new InternalException();
			}
		}

		private void HexBegin()
		{
			// Each record starts empty with a zero checksum; the leading colon is not summed.
			this.HexStrBuild.Length = 0;
			this.Checksum = 0;
			this.HexStrBuild.Append(':');
		}

		private void HexEnd()
		{
			// Two's complement of the byte sum, so all bytes of the line, this one included, sum
			// to zero modulo 256.
			HexVal2((0 - this.Checksum) & 0xFF);
			this.HexStrBuild.Append("\r\n");
			this.tsDst.Write(HexStrBuild.ToString());
		}

		private void HexVal2(uint Value)
		{
			this.HexStrBuild.AppendHex2(Value);
			this.Checksum += Value;
		}

		private void HexVal4(uint Value)
		{
			this.HexStrBuild.AppendHex4(Value);
			// Adds the low and high bytes. Any higher bits contribute multiples of 256, which drop
			// out when HexEnd masks with 0xFF.
			this.Checksum += Value + (Value >> 8);
		}
	}
}
