/*
 * Reads a hex text stream into memory areas that the caller supplies. Start resets the detected
 * type to HEX8 and clears the address base and byte count, then runs HexRead and returns the type
 * and count it found. FindMemory maps each address to the area whose inclusive Start..Stop range
 * contains it. A human-readable writer is optional.
 */
using System.IO;

namespace Teltavan.File.Hex
{
	#pragma warning disable 219

	public partial class Read
	{

		public class MemArea
		{
			public uint   Start;
			public uint   Stop;
			public uint   Offset;
			public int    Moved;
			public byte[] Bytes;
			public MemLimits Limit;
		}

		public class MemLimits
		{
			public uint Low;
			public uint High;
		}

		// We get these from user:
		private Txt tsSrc;
		private MemArea[] MemAreas;

		// This information comes from hex file:
		private HexEnum HexType;
		private uint AddressBase;

		private uint BytesCount;
		private bool UnwantedOK;
		private TextWriter TxtWriter;
		private HexStringBuilder HexStrBuild;

		public int LineNumber;

		public Read(Txt FileTxtStream, MemArea[] MemoryAreas, TextWriter TxtWriterHuman)
		{
			this.tsSrc = FileTxtStream;
			this.MemAreas = MemoryAreas;
			this.LineNumber = 0;
			this.TxtWriter = TxtWriterHuman;
			if(this.TxtWriter != null)
			{
				// The builder is created only when a writer is given, so HexStrBuild stays null
				// otherwise.
				this.HexStrBuild = new HexStringBuilder(2048);
			}
		}

		public void Start(out HexEnum IntelHexType, out uint NumberOfBytesRead, bool SilentUnwanted)
		{
			// These are reset on every call, so a reused reader does not carry the previous file's
			// base or byte count forward.
			this.HexType = HexEnum.HEX8;
			this.AddressBase = 0;
			this.BytesCount = 0;
			this.UnwantedOK = SilentUnwanted;
			HexRead();
			IntelHexType = this.HexType;
			NumberOfBytesRead = this.BytesCount;
		}

		// Find a memory area from the list:
		private MemArea FindMemory(uint Address)
		{
			foreach(MemArea area in MemAreas)
			{
				// Both bounds are inclusive, and when areas overlap the first one in the array
				// wins.
				if(Address >= area.Start && Address <= area.Stop)
				{
					return area;
				}
			}
			// When SilentUnwanted was passed as true, an address outside every area returns null
			// instead of throwing.
			if (!this.UnwantedOK) {
				throw new UserException(string.Format("Data at address 0x{0:X8} is not within any defined memory area.", Address));
			}

			return null;
		}
	}
}
