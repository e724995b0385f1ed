/*
 * Wraps a StringBuilder and adds fixed-width uppercase hexadecimal output for unsigned values. The
 * AppendHex methods write the digits most significant nibble first and keep leading zeros. Setting
 * Length to zero lets one instance be reused for each new line.
 */
using System.Text;

namespace Teltavan.File.Hex
{
	// StringBuilder class with speed enhancements.
	// For current Teltavan system purposes, this class has all we need.
	public class HexStringBuilder
	{
		private StringBuilder sb;

		public HexStringBuilder(int capacity)
		{
			this.sb = new StringBuilder(capacity);
		}

		public override string ToString()
		{
			return this.sb.ToString();
		}

		public void Append(char Chr)
		{
			this.sb.Append(Chr);
		}

		public void Append(string Str)
		{
			this.sb.Append(Str);
		}

		// This "Length" serves for all purposes we need in HEX file data parsing.
		public int Length
		{
			get { return this.sb.Length; }
			// Setting this to 0 empties the text but keeps the allocated buffer, so the builder
			// can be reused line after line.
			set { this.sb.Length = value; }
		}

		// These functions are used to write HEX file:
		public void AppendHex2(uint Value)
		{
			uint nib;

			nib = (Value >> 4) & 0x0f;
			// Digits 0-9 add 48 to get '0'-'9', and 10-15 add 55 to get 'A'-'F'; for example 0x3C
			// gives 3+48='3' and 12+55='C'. Bits above the low byte are ignored, so 0x1FF writes
			// "FF".
			this.sb.Append((char)(nib >= 10 ? (nib + 55) : (nib + 48)));

			nib = Value & 0x0f;
			this.sb.Append((char)(nib >= 10 ? (nib + 55) : (nib + 48)));
		}
		
		public void AppendHex4(uint Value)
		{
			uint nib;

			// Only the low 16 bits are written, so 0x12345 becomes "2345".
			nib = (Value >> 12) & 0x0f;
			this.sb.Append((char)(nib >= 10 ? (nib + 55) : (nib + 48)));

			nib = (Value >> 8) & 0x0f;
			this.sb.Append((char)(nib >= 10 ? (nib + 55) : (nib + 48)));

			nib = (Value >> 4) & 0x0f;
			this.sb.Append((char)(nib >= 10 ? (nib + 55) : (nib + 48)));

			nib = Value & 0x0f;
			this.sb.Append((char)(nib >= 10 ? (nib + 55) : (nib + 48)));
		}
		
		public void AppendHex8(uint Value)
		{
			uint nib;

			// All eight digits are written, so 0x1A becomes "0000001A".
			nib = (Value >> 28) & 0x0f;
			this.sb.Append((char)(nib >= 10 ? (nib + 55) : (nib + 48)));

			nib = (Value >> 24) & 0x0f;
			this.sb.Append((char)(nib >= 10 ? (nib + 55) : (nib + 48)));

			nib = (Value >> 20) & 0x0f;
			this.sb.Append((char)(nib >= 10 ? (nib + 55) : (nib + 48)));

			nib = (Value >> 16) & 0x0f;
			this.sb.Append((char)(nib >= 10 ? (nib + 55) : (nib + 48)));

			nib = (Value >> 12) & 0x0f;
			this.sb.Append((char)(nib >= 10 ? (nib + 55) : (nib + 48)));

			nib = (Value >> 8) & 0x0f;
			this.sb.Append((char)(nib >= 10 ? (nib + 55) : (nib + 48)));

			nib = (Value >> 4) & 0x0f;
			this.sb.Append((char)(nib >= 10 ? (nib + 55) : (nib + 48)));

			nib = Value & 0x0f;
			this.sb.Append((char)(nib >= 10 ? (nib + 55) : (nib + 48)));
		}
	}
}
