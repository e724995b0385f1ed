/*
 * Three independent pseudo-random generators: a 16-bit xorshift pair, a 32-bit WELL512a-style
 * generator seeded through XorShift32, and a 64-bit generator that combines a congruential step,
 * an xorshift and a multiply-with-carry. Equal seeds replay equal sequences, and the parameterless
 * constructors seed from the UTC tick count.
 */
using System;
namespace Teltavan {
	public static class Rand {
		/// <summary>
		/// One xorshift step with shifts 13, 17 and 5; it is invertible, so a nonzero input never
		/// yields zero, but zero stays zero.
		/// </summary>
		public static UInt32 XorShift32(UInt32 x) {
			x = x ^ (x << 13);
			x = x ^ (x >> 17);
			x = x ^ (x << 5);
			return x;
		}

		// http://en.wikipedia.org/wiki/Xorshift
		public class XorShift16 {
			/// <summary>
			/// Outputs stay below 0x10000 as long as l starts below it, which the Seed32
			/// constructor guarantees by splitting the seed.
			/// </summary>
			private UInt32 l, h;

			public XorShift16(UInt32 Low16, UInt32 High16) {
				l = Low16;
				h = High16;
			}
			public XorShift16(UInt32 Seed32) : this(Seed32 & 0xFFFF, Seed32 >> 16) { }

			public UInt32 NextUInt16() {
				UInt32 x = (h ^ (h << 5)) & 0xFFFF;
				h = l;
				l = l ^ (l >> 1) ^ x ^ (x >> 3);
				return l;
			}
		}

		public class Rand32 {
			// WELLRNG512a
			Int32 m_Index;
			UInt32[] m_State = new UInt32[16];

			public Rand32(Int64 Seed) {
				m_Index = 0;

				UInt32 h = (UInt32)(Seed >> 32);
				UInt32 l = (UInt32)Seed;
				// A zero half is replaced by a fixed nonzero constant, because XorShift32 would
				// keep a zero word zero.
				if (h == 0) h = 0x92D68CA2;
				if (l == 0) l = 0x92D68CA2;

				m_State[0] = h;
				m_State[1] = l;
				for (var i = 2; i < 16; i++) {
					// Fill initial state values
					l = XorShift32(l);
					m_State[i] = l;
				}
			}

			/// <summary>
			/// The seed is sign-extended, so -1 gives both halves 0xFFFFFFFF.
			/// </summary>
			public Rand32(Int32 Seed) : this((Int64)Seed) { }
			public Rand32()				: this(System.DateTime.UtcNow.Ticks) { }

			public UInt32 NextUInt32() {
				UInt32 a;
				a = m_State[m_Index];

				UInt32 b = m_State[(m_Index + 9) & 15];
				b ^= b >> 11;

				UInt32 c = m_State[(m_Index + 13) & 15];
				c ^= (c << 15);
				c ^= a;
				c ^= a << 16;

				UInt32 d = m_State[(m_Index + 15) & 15];

				a = b ^ c;
				m_State[m_Index] = a;

				d = d ^ (d << 2) ^ (c ^ (c << 18)) ^ (b << 28);

				a = d ^ (a ^ (a << 5 & 0xDA442D24U));

				// The ring position moves back one slot modulo 16 (0 becomes 15), and that slot
				// receives the output.
				m_Index = (m_Index + 15) & 15;
				m_State[m_Index] = a;
				return a;
			}

			public Int32 NextInt32() {
				UInt32 x = NextUInt32();
				Int32 r = (Int32)(x & 0x7FFFFFFF);
				return r;
			}

			public Int32 Next(Int32 MinVal, Int32 MaxVal) {
				Int64 Diff = (long)MaxVal - (long)MinVal;
				if (Diff <= 0) throw new System.ArgumentOutOfRangeException("MinVal >= MaxVal");
				// The result lies in [MinVal, MaxVal). The span is computed in Int64, so the full
				// Int32 range cannot overflow; Next(-5, 5) takes x % 10 - 5, giving -5 to 4.
				Int64 r = (((Int64)NextUInt32()) % Diff) + MinVal;
				return (Int32)r;
			}

			public Int32 Next(Int32 MaxVal) {
				return Next(0, MaxVal);
			}

			public Int32 Next() {
				return Next(0, Int32.MaxValue);
			}

			public void NextBytes(Byte[] Buffer) {
				if (Buffer == null) throw new System.ArgumentNullException("Buffer");

				Int32 Len = Buffer.Length;
				Int32 Rems = 0;
				UInt32 Next = 0;
				// Each draw supplies four bytes, lowest first, and Rems counts the bytes left
				// before the next draw.
				for (Int32 i = 0; i < Len; i++) {
					if (Rems <= 0) {
						Next = NextUInt32();
						Rems = sizeof(Int32) - 1;
					} else {
						Next >>= 8;
						Rems--;
					}
					Buffer[i] = (byte)Next;
				}
			}

			public Double NextDouble() {
				Double Rnd = NextUInt32() / 4294967296.0;	// Divide by (uint.MaxValue+1)
				return Rnd;
			}
		}

		public class Rand64 {
			UInt64 u, v, w;

			/// <summary>
			/// The seed is mixed into u, then v and w are taken from the state with a draw after
			/// each step.
			/// </summary>
			public Rand64(Int64 Seed) {
				v = 4101842887655102017UL;	// Const
				w = 1;
				u = (UInt64)Seed ^ v;
				NextUInt64();
				v = u;
				NextUInt64();
				w = v;
				NextUInt64();
			}
			public Rand64() : this(System.DateTime.UtcNow.Ticks) { }

			public UInt64 NextUInt64() {
				u = u * 2862933555777941757UL + 7046029254386353087UL;
				v ^= v >> 17;
				v ^= v << 31;
				v ^= v >> 8;
				w = 4294957665 * (w & 0xFFFFFFFF) + (w >> 32);

				UInt64 x = u ^ (u << 21);
				x ^= x >> 35;
				x ^= x << 4;
				var r = (x + v) ^ w;
				return r;
			}

			public Int64 NextInt64() {
				UInt64 x = NextUInt64();
				Int64 r = (Int64)(x & 0x7FFFFFFFFFFFFFFF);
				return r;
			}

			public Int64 Next(Int64 MinVal, Int64 MaxVal) {
				if (MinVal >= MaxVal) throw new System.ArgumentOutOfRangeException("MinVal >= MaxVal");
				// For Int64.MinValue to Int64.MaxValue, the subtraction wraps to -1, which as
				// UInt64 is 2^64-1, the true span.
				Int64 Len64 = unchecked(MaxVal - MinVal);
				Int64 r = unchecked((Int64)(NextUInt64() % (UInt64)Len64) + MinVal);
				return r;
			}

			public Int64 Next(Int64 MaxVal) {
				return Next(0, MaxVal);
			}

			public Int64 Next() {
				return Next(0, Int64.MaxValue);
			}

			public void NextBytes(Byte[] Buffer) {
				if (Buffer == null) throw new System.ArgumentNullException("Buffer");

				Int32 Len = Buffer.Length;
				Int32 Rems = 0;
				UInt64 Next = 0;
				for (Int32 i = 0; i < Len; i++) {
					if (Rems <= 0) {
						Next = NextUInt64();
						Rems = sizeof(UInt64) - 1;
					} else {
						Next >>= 8;
						Rems--;
					}
					Buffer[i] = (byte)Next;
				}
			}

			public Double NextDouble() {
				Double Rnd = NextUInt64() / 18446744073709551616.0;	// Divide by (ulong.MaxValue+1)
				return Rnd;
			}
		}
	}
}
