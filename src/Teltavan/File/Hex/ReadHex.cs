/*
 * Parses Intel HEX text line by line and checks each record's length and checksum. Data records go
 * to HexData, using the address base set by the latest extended-address record. HexData copies
 * each byte into the memory area that FindMemory returns, widens that area's Limit and counts the
 * byte. Both methods write a readable trace through TxtWriter when it is set. Reading stops at the
 * end-of-file record, and running out of lines before that record is an error.
 */
using System.Globalization;

namespace Teltavan.File.Hex
{
	public partial class Read
	{
		// Read all records of the Intel HEX file up to its end record.
		private void HexRead()
		{
			string line;
			// 260 bytes is the largest record: 1 count, 2 address, 1 type, 255 data and 1 checksum
			// byte.
			byte[] rec = new byte[260];

			while((line = this.tsSrc.ReadLine()) != null)
			{
				this.LineNumber++;
				line = line.Trim();
				if(line.Length == 0)
				{
					continue;
				}
				if(line[0] != ':')
				{
					throw new UserException("Missing the record mark ':'.");
				}
				// A valid line is ':' followed by pairs of hex digits, so its length is odd. 11 is
				// the shortest length: ':' plus 5 bytes with no data.
				if(line.Length < 11 || (line.Length & 1) == 0)
				{
					throw new UserException("Wrong record length.");
				}

				// Bytes of the record, and their checksum:
				int count = (line.Length - 1) / 2;
				if(count > rec.Length)
				{
					throw new UserException("Wrong record length.");
				}
				uint sum = 0;
				for(int i = 0; i < count; i++)
				{
					if(!byte.TryParse(line.Substring(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rec[i]))
					{
						throw new UserException("Wrong hex digit.");
					}
					// The sum includes the checksum byte, so a valid record sums to 0 modulo 256.
					// For example, ":00000001FF" gives 0x01 + 0xFF = 0x100, whose low byte is 0.
					sum += rec[i];
				}
				uint length = rec[0];
				// The count byte must match the line. For example, 16 data bytes need 21 bytes,
				// which is a line length of 43.
				if(length + 5 != count)
				{
					throw new UserException("Wrong record length.");
				}
				if((sum & 0xff) != 0)
				{
					throw new UserException("Wrong checksum.");
				}
				// The 16-bit offset is stored high byte first.
				uint address = ((uint)rec[1] << 8) | rec[2];
				uint type = rec[3];

				switch(type)
				{
					case 0x00:
						HexData(this.AddressBase + address, rec, length);
						break;
					case 0x01:
						HexHuman("End of file");
						// Returning here leaves any later lines unread.
						return;
					case 0x02:
					case 0x04:
						if(length != 2)
						{
							throw new UserException("Wrong record length.");
						}
						uint value = ((uint)rec[4] << 8) | rec[5];
						if(type == 0x02)
						{
							this.HexType = HexEnum.HEX16;
							// A segment base is the value times 16, so 0x1000 gives 0x10000. A
							// linear base is the upper 16 bits, so 0x0800 gives 0x08000000.
							this.AddressBase = value << 4;
							HexHuman("Extended segment address 0x" + value.ToString("X4"));
						}
						else
						{
							this.HexType = HexEnum.HEX32;
							this.AddressBase = value << 16;
							HexHuman("Extended linear address 0x" + value.ToString("X4"));
						}
						break;
					case 0x03:
					case 0x05:
						if(length != 4)
						{
							throw new UserException("Wrong record length.");
						}
						// The start address is only traced, not stored.
						uint start = ((uint)rec[4] << 24) | ((uint)rec[5] << 16) | ((uint)rec[6] << 8) | rec[7];
						HexHuman((type == 0x03 ? "Start segment address 0x" : "Start linear address 0x") + start.ToString("X8"));
						break;
					default:
						throw new UserException("Unknown record type 0x" + type.ToString("X2") + ".");
				}
			}
			// Reached only when the input ends without a type 01 record.
			throw new UserException("Missing the end of file record.");
		}

		// Place the data bytes of one record into the memory areas:
		private void HexData(uint Address, byte[] Record, uint Length)
		{
			// A byte whose address is in no memory area is skipped and not counted in BytesCount.
			for(uint i = 0; i < Length; i++)
			{
				uint adr = Address + i;
				MemArea area = FindMemory(adr);
				if(area == null)
				{
					continue;
				}
				if(area.Limit != null)
				{
					if(adr < area.Limit.Low) area.Limit.Low = adr;
					if(adr > area.Limit.High) area.Limit.High = adr;
				}
				if(area.Bytes != null)
				{
					// The index is Offset + adr - Start. For example, Start 0x8000, Offset 0 and
					// adr 0x8010 give index 0x10. Data in the record begins at index 4, after
					// count, address and type.
					area.Bytes[area.Offset + adr - area.Start] = Record[4 + i];
				}
				this.BytesCount++;
			}
			if(this.TxtWriter != null)
			{
				// One trace line per record: the 8-digit address, a colon, then each byte as two
				// hex digits.
				this.HexStrBuild.Length = 0;
				this.HexStrBuild.AppendHex8(Address);
				this.HexStrBuild.Append(':');
				for(uint i = 0; i < Length; i++)
				{
					this.HexStrBuild.Append(' ');
					this.HexStrBuild.AppendHex2(Record[4 + i]);
				}
				this.TxtWriter.WriteLine(this.HexStrBuild.ToString());
			}
		}

		private void HexHuman(string Text)
		{
			if(this.TxtWriter != null)
			{
				this.TxtWriter.WriteLine(Text);
			}
		}
	}
}
