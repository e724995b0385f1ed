/*
 * Maps configuration objects to and from a line-based key=value text file. The constructor walks
 * the used and the removed configuration objects into one record list, used records first. Read
 * hands each accepted line to the matching record. Write re-emits a template or the existing file
 * line by line: it replaces values of known keys from the records and appends used keys it never
 * met. The nested Parse class holds the current line's key, values and trailing comment, filled by
 * ProcLine and consumed by ParseKey or WriteKey. Output is always written as UTF-8 with a byte
 * order mark.
 */
using Teltavan.Structs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
namespace Teltavan.File {
	public partial class Cfg {
		private partial class Parse {
			public const Int32 StringMaxLengthData = 32767;

			/// <summary>
			/// Raw text of the current line; the caller sets it before ProcLine, and WriteBackLine
			/// echoes it unchanged.
			/// </summary>
			public String Line;
			public String Key;
			/// <summary>
			/// Values after '=' in line order, without their quotes; each ProcLine call clears and
			/// refills the list.
			/// </summary>
			public List<String> ValueList;
			/// <summary>
			/// Everything after the last value, leading whitespace included, so a rewritten line
			/// keeps its trailing remark; null when ProcLine fails before reaching that point.
			/// </summary>
			public String Comment;
			/// <summary>
			/// Output buffer; only Write assigns it, so WriteKey and WriteBackLine need it set
			/// first.
			/// </summary>
			public StringBuilder Out;

			public Parse() {
				ValueList = new List<String>(8);
			}

			/// <summary>
			/// Splits Line into Key, ValueList and Comment, and returns false for blank lines, a
			/// missing '=' or an empty unquoted value. A comma must be followed directly by the
			/// next value: Size=1,2 ;x yields key Size, values 1 and 2 and comment " ;x", while a
			/// space after the comma makes the next unquoted value empty, so the line is rejected.
			/// </summary>
			public unsafe Boolean ProcLine() {
				fixed (Char* PtrStart = String.Copy(Line)) { // A copy: quoted values are changed in place.
					Char*	PtrCh = PtrStart,
							PtrEnd = PtrStart + Line.Length,
							PtrKeyStart;
					Int32 Len;

					Key = Comment = null;
					ValueList.Clear();

					// Find the name
					for (; Chr.IsWhiteOrCtrl(*PtrCh); PtrCh++) if (PtrCh >= PtrEnd) return false;
					PtrKeyStart = PtrCh;
					// Letters, digits, underscore and dot form the key; any other character ends
					// it.
					for (; Char.IsLetterOrDigit(*PtrCh) || *PtrCh == '_' || *PtrCh == '.'; PtrCh++) ;
					if ((Len = (Int32)(PtrCh - PtrKeyStart)) <= 0) return false;
					Key = new String(PtrKeyStart, 0, Len);

					for (; Chr.IsWhiteOrCtrl(*PtrCh); PtrCh++) if (PtrCh >= PtrEnd) return false;
					if (*PtrCh != '=') return false;
					PtrCh++;
					for (; Chr.IsWhiteOrCtrl(*PtrCh); PtrCh++) if (PtrCh >= PtrEnd) return false;

					// List of values
					for (;;) {
						// A quoted value runs to the closing quote or the line end, and its
						// whitespace and control characters become spaces in the copy.
						if (*PtrCh == '"') {
							PtrCh++;
							PtrKeyStart = PtrCh;
							for (; *PtrCh != '"' && PtrCh < PtrEnd; PtrCh++) {
								if (Chr.IsWhiteOrCtrl(*PtrCh)) *PtrCh = ' ';
							}
							Len = (Int32)(PtrCh - PtrKeyStart);
							// Steps past the closing quote only if there is one; an unterminated
							// quote takes the rest of the line.
							if (*PtrCh == '"') PtrCh++;
						} else {
							PtrKeyStart = PtrCh;
							// An unquoted value stops at a comma or at any whitespace or control
							// character.
							for (; *PtrCh != ',' && !Chr.IsWhiteOrCtrl(*PtrCh); PtrCh++) ;
							if ((Len = (Int32)(PtrCh - PtrKeyStart)) <= 0) return false;
						}
						ValueList.Add(new String(PtrKeyStart, 0, Len));

						// Marks where the value ended, so that if no comma follows, the comment
						// starts here and keeps the skipped spaces.
						PtrKeyStart = PtrCh;
						for (; PtrCh < PtrEnd && Chr.IsWhiteOrCtrl(*PtrCh); PtrCh++) ;
						Char* PtrCh2 = PtrCh;
						if (*PtrCh2 != ',') {
							Len = (Int32)(PtrEnd - PtrKeyStart);
							Comment = new String(PtrKeyStart, 0, Len);
							break;
						}
						PtrCh++;
					}

					return true;
				}
			}

			public void ThrowIllegal() {
				throw new UserException(String.Format("Illegal value of key \"{0}\".", Key));
			}

			/// <summary>
			/// Strips a leading 0x or 0X only when a digit follows, and switches to hex parsing:
			/// "0x1F" becomes "1F" with AllowHexSpecifier, while "0x" and "-5" stay unchanged with
			/// AllowLeadingSign.
			/// </summary>
			private NumberStyles CheckOptHex(ref String Str) {
				NumberStyles NS = NumberStyles.AllowLeadingSign;
				if (Str.Length > 2 && Str[0] == '0' && (Str[1] == 'x' || Str[1] == 'X')) {
					Str = Str.Substring(2);
					NS = NumberStyles.AllowHexSpecifier;
				}
				return NS;
			}

			/// <summary>
			/// Writes Key, '=', the record's value or values and then Comment as one line. Key is
			/// taken from this Parse instance, not from the record, so the caller must set it
			/// first.
			/// </summary>
			public void WriteKey(WalkClassFields.Record Rec) {
				// A record stands for an element range only when UpperBound is below
				// Int32.MaxValue; elements Index to UpperBound are then read from the parent array
				// or list and joined with commas. Otherwise the loop runs once, on Rec.Obj.
				Boolean	Array = Rec.UpperBound < Int32.MaxValue;
				Object	Obj = Rec.Obj;
				Type	ObjTyp = Rec.Typ;

				Out.Append(Key);
				Out.Append('=');

				Int32 UpperBound;
				if (Array) UpperBound = Rec.UpperBound; else UpperBound = Rec.Index;
				for (var i = Rec.Index; i <= UpperBound; i++) {
					if (Array) {
						if (Rec.ParentType == WalkClassFields.ParentTypes.Array) {
							var Arr = (Array)Rec.Parent;
							Obj = Arr.GetValue(i);
						} else
						if (Rec.ParentType == WalkClassFields.ParentTypes.List) {
							var Lst = (System.Collections.IList)Rec.Parent;
							Obj = Lst[i];
						} else throw new InternalException();
						if (i != Rec.Index) Out.Append(',');
					}

					// Booleans are written as 1 or 0. Byte, UInt16, Char, UInt32 and UInt64 are
					// written as 0x plus fixed-width hex, for example 0x0A for a byte or 0x0041
					// for 'A'. Signed and floating values are written in invariant decimal.
					if (ObjTyp == typeof(Boolean)) {
						Out.Append(Convert.ToBoolean(Obj, CultureInfo.InvariantCulture) ? '1' : '0');
					} else
					if (ObjTyp == typeof(Byte)) {
						Out.Append("0x");
						Out.Append(Convert.ToByte(Obj, CultureInfo.InvariantCulture).ToString("X2", CultureInfo.InvariantCulture));
					} else
					if (ObjTyp == typeof(SByte)) {
						Out.Append(Convert.ToSByte(Obj, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
					} else
					if (ObjTyp == typeof(Int16)) {
						Out.Append(Convert.ToInt16(Obj, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
					} else
					if (ObjTyp == typeof(UInt16)) {
						Out.Append("0x");
						Out.Append(Convert.ToUInt16(Obj, CultureInfo.InvariantCulture).ToString("X4", CultureInfo.InvariantCulture));
					} else
					if (ObjTyp == typeof(Int32)) {
						Out.Append(Convert.ToInt32(Obj, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
					} else
					if (ObjTyp == typeof(UInt32)) {
						Out.Append("0x");
						Out.Append(Convert.ToUInt32(Obj, CultureInfo.InvariantCulture).ToString("X8", CultureInfo.InvariantCulture));
					} else
					if (ObjTyp == typeof(Int64)) {
						Out.Append(Convert.ToInt64(Obj, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
					} else
					if (ObjTyp == typeof(UInt64)) {
						Out.Append("0x");
						Out.Append(Convert.ToUInt64(Obj, CultureInfo.InvariantCulture).ToString("X16", CultureInfo.InvariantCulture));
					} else
					if (ObjTyp == typeof(Char)) {
						Out.Append("0x");
						Out.Append(Convert.ToUInt16(Convert.ToChar(Obj, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture).ToString("X4", CultureInfo.InvariantCulture));
					} else
					if (ObjTyp == typeof(Double)) {
						Out.Append(Convert.ToDouble(Obj, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
					} else
					if (ObjTyp == typeof(Single)) {
						Out.Append(Convert.ToSingle(Obj, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
					} else
					if (ObjTyp == typeof(String)) {
						// Strings are quoted and escaped through Str.StringEscapeCaret; null
						// becomes an empty pair of quotes.
						Out.Append('"');
						if (Obj != null) Out.Append(Str.StringEscapeCaret(Convert.ToString(Obj, CultureInfo.InvariantCulture)));
						Out.Append('"');
					} else
					if (ObjTyp == typeof(StringBuilder)) {
						Out.Append('"');
						if (Obj != null) {
							var SB = ((StringBuilder)Obj);
							Out.Append(Str.StringEscapeCaret(SB.ToString()));
						}
						Out.Append('"');
					} else
					if (ObjTyp == typeof(FormStateFix)) {
						// Maximized flag, then X and Y, for example 0,100,50.
						var FS = (FormStateFix)Obj;
						Out.Append(FS.Maximized ? '1' : '0');
						Out.Append(',');
						Out.Append(FS.Location.X.ToString(CultureInfo.InvariantCulture));
						Out.Append(',');
						Out.Append(FS.Location.Y.ToString(CultureInfo.InvariantCulture));
					} else
					if (ObjTyp == typeof(FormStateSize)) {
						// Maximized flag, then X, Y, Width and Height.
						FormStateSize FS = (FormStateSize)Obj;
						Out.Append(FS.Maximized ? '1' : '0');
						Out.Append(',');
						Out.Append(FS.Rectangle.X.ToString(CultureInfo.InvariantCulture));

						Out.Append(',');
						Out.Append(FS.Rectangle.Y.ToString(CultureInfo.InvariantCulture));
						Out.Append(',');
						Out.Append(FS.Rectangle.Width.ToString(CultureInfo.InvariantCulture));
						Out.Append(',');
						Out.Append(FS.Rectangle.Height.ToString(CultureInfo.InvariantCulture));
					} else
					if (ObjTyp.IsEnum) {
						// Flags enums are written as hex padded to twice the byte size of the
						// underlying type, so value 5 of an Int32-based enum becomes 0x00000005.
						// Other enums are written by member name.
						if (ObjTyp.IsDefined(typeof(FlagsAttribute), false)) {
							Out.Append("0x");
							Int32 Len = System.Runtime.InteropServices.Marshal.SizeOf(Enum.GetUnderlyingType(ObjTyp));
							if (Len < 1 || Len > 8) throw new InternalException();
							Len *= 2;
							Out.Append(Convert.ToUInt64(Obj, CultureInfo.InvariantCulture).ToString("X" + Len.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
						} else {
							Out.Append(Enum.GetName(ObjTyp, Obj));
						}
					} else throw new InternalException();
				}
				// Ends the line with the comment text that followed the values in the source line.
				Out.AppendLine(Comment);
			}

			/// <summary>
			/// Used for lines ProcLine rejected and for keys without a record.
			/// </summary>
			public void WriteBackLine() {
				Out.AppendLine(Line);
			}
		} // Parse

		/// <summary>
		/// Holds the UsedConfig records first, WriteCount of them, followed by those from
		/// RemovedConfig.
		/// </summary>
		private List<WalkClassFields.Record>		Recs;
		private Int32								WriteCount;

		/// <summary>
		/// Throws if UsedConfig is null or yields no records. Removed records are still found by
		/// key, so their old lines are accepted on Read and rewritten on Write, but they are never
		/// appended.
		/// </summary>
		public Cfg(Object UsedConfig, Object RemovedConfig) {
			if (UsedConfig == null) throw new ArgumentNullException("UsedConfig");
			Recs = new List<WalkClassFields.Record>(256);

			WalkClassFields walk = new WalkClassFields(Recs, false);
			walk.Start(UsedConfig.GetType(), UsedConfig);
			WriteCount = Recs.Count;
			if (WriteCount <= 0) throw new ArgumentOutOfRangeException("UsedConfig");
			if (RemovedConfig != null) walk.Start(RemovedConfig.GetType(), RemovedConfig);
			Recs.TrimExcess();
		}

		/// <summary>
		/// Returns only the used records' keys, in walk order.
		/// </summary>
		public List<String> GetUsedConfigKeys() {
			var Used = new List<String>(WriteCount);
			for (var i = 0; i < WriteCount; i++) {
				Used.Add(Recs[i].Key);
			}
			return Used;
		}

		/// <summary>
		/// Lines that ProcLine rejects are skipped silently, but an accepted line with an unknown
		/// key throws, after records from earlier lines have already been updated.
		/// </summary>
		public void Read(String CfgFile) {
			FileStream	FS = null;
			Txt			T = null;
			Parse		P = new Parse();

			try {
				FS = Ext.Open(CfgFile, FileMode.Open, FileAccess.Read, FileShare.Read);
				Ext.LimitFileSizeInt(FS.Length);
				T = new Txt(FS);
				Txt.BomCode C = T.BomRead();
				T.SetEncoding(Txt.BomCreateEncoding(C, Ext.SystemANSICodePage));
				T.StartRead();
				while ((P.Line = T.ReadLine(Chr.IsWhiteOrCtrl)) != null) {
					if (P.ProcLine()) {
						// IndexOf compares using Record's Equals, and the probe carries only the
						// key.
						Int32 Idx = Recs.IndexOf(new WalkClassFields.Record(P.Key));
						if (Idx < 0) {
							throw new UserException(String.Format("Unknown key \"{0}\".", P.Key));
						} else {
							// Parse key (from P.ValueList into Recs[Idx])
							P.ParseKey(Recs[Idx]);
						}
					}
				}

				FS.Close();
			} finally {
				if (T != null) T.Dispose();
				if (FS != null) FS.Dispose();
			}
		}

		/// <summary>
		/// Builds the whole new text in memory before anything is written, so an exception while
		/// formatting leaves the existing content of the destination as it was.
		/// </summary>
		public void Write(String UserCfgFile, String TemplateFile) {
			FileStream	FS = null;
			Txt			T = null;
			Parse		P = new Parse();

			P.Out = new StringBuilder(16384);

			// Reset the used flag of all config fields
			Int32 RecsCount = Recs.Count;
			// Used flags persist in Recs between calls, so each write starts by clearing them.
			for (int i = 0; i < RecsCount; i++) Recs[i].Used = false;

			try {
				// With a template, the template is only read and UserCfgFile is recreated
				// afterwards. Without one, UserCfgFile is opened exclusively, created empty if
				// missing, and read and then rewritten through the same stream.
				if (!String.IsNullOrEmpty(TemplateFile)) {
					// Read from template
					FS = Ext.Open(TemplateFile, FileMode.Open, FileAccess.Read, FileShare.Read);
				} else {
					// Read and write to the same file
					FS = Ext.Open(UserCfgFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
				}
				Ext.LimitFileSizeInt(FS.Length);

				T = new Txt(FS);
				Txt.BomCode Bom = T.BomRead();
				T.SetEncoding(Txt.BomCreateEncoding(Bom, Ext.SystemANSICodePage));
				T.StartRead();

				// Read all and replace with values
				while ((P.Line = T.ReadLine(Chr.IsWhiteOrCtrl)) != null) {
					if (P.ProcLine()) {
						// It's a key=value line
						Int32 Idx = Recs.IndexOf(new WalkClassFields.Record(P.Key));
						if (Idx < 0) {
							// Remove comment or removed key, write the original line back
							P.WriteBackLine();
						} else {
							// Write key (from Recs[Idx])
							P.WriteKey(Recs[Idx]);
							// A key that appears twice is still rewritten at each occurrence,
							// because the loop never checks Used.
							Recs[Idx].Used = true;
						}
					} else {
						// Empty lines or something odd, write it back anyways
						P.WriteBackLine();
					}
				}
				// Clears the last line's comment so that appended keys get none.
				P.Comment = String.Empty;

				// Write all keys that were not used in the loop (those could not be mapped to a line)
				for (int i = 0; i < WriteCount; i++) {
					// Only the first WriteCount records, the used ones, are appended when missing.
					if (Recs[i].Used) continue;
					// WriteKey writes P.Key, so it is set from the record here.
					P.Key = Recs[i].Key;
					P.WriteKey(Recs[i]);
				}

				String FileData = P.Out.ToString();
				P.Out = null;

				if (!String.IsNullOrEmpty(TemplateFile)) {
					// Template not empty, close files first
					T.Dispose();
					// Nulled so that if opening UserCfgFile fails, the finally block does not
					// dispose the template handles again.
					T = null;
					FS.Close();
					FS.Dispose();
					FS = null;

					// Write to new user cfg file
					FS = Ext.Open(UserCfgFile, FileMode.Create, FileAccess.Write, FileShare.None);
					T = new Txt(FS);
				}

				// The output is UTF-8 with a byte order mark, whatever encoding the source had.
				T.SetEncoding(Txt.BomCreateEncoding(Txt.BomCode.UTF8, 0));
				// In the same-file case the stream still holds the old text; truncating it keeps a
				// shorter result from leaving the old tail behind.
				FS.SetLength(0);
				T.BomWrite(Txt.BomCode.UTF8);
				T.StartWrite();
				T.Write(FileData);

				T.Dispose();
				// Nulled after the orderly close, so the finally block acts only on failure.
				T = null;
				FS.Close();
				FS.Dispose();
				FS = null;
			} finally {
				if (T != null) T.Dispose();
				if (FS != null) FS.Dispose();
			}
		}
	}
}
