/*
 * Turns the text values of one configuration key back into data in a settings object, as the
 * inverse of WriteKey. ParseKey takes the values gathered in ValueList and the WalkClassFields
 * record that says where they go: an array slice, a list, an array or list element, a plain field,
 * or a field inside nested structs. ParseValue converts one text value according to the target
 * type. Any wrong value count or unparsable value ends in ThrowIllegal.
 */
using Teltavan.Structs;
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Text;
namespace Teltavan.File {
	public partial class Cfg {
		private partial class Parse {
			// Parse key (from ValueList into the field of Rec): the inverse of WriteKey.
			public void ParseKey(WalkClassFields.Record Rec) {
				Type ObjTyp = Rec.Typ;

				// An UpperBound below Int32.MaxValue marks a record that covers a whole array or
				// list of simple values, not a single value.
				if (Rec.UpperBound < Int32.MaxValue) {
					// Array or list of simple values
					if (Rec.ParentType == WalkClassFields.ParentTypes.Array) {
						var Arr = (Array)Rec.Parent;
						// An array is filled from Rec.Index to UpperBound, so the value count must
						// match exactly. Index 2 with UpperBound 5 needs 4 values.
						if (ValueList.Count != Rec.UpperBound - Rec.Index + 1) ThrowIllegal();
						for (var i = 0; i < ValueList.Count; i++) Arr.SetValue(ParseValue(ObjTyp, ValueList[i]), Rec.Index + i);
					} else
					if (Rec.ParentType == WalkClassFields.ParentTypes.List) {
						var Lst = (IList)Rec.Parent;
						// All values are parsed before the list is cleared, so a bad value throws
						// while the list still holds its old contents.
						var Values = new Object[ValueList.Count];
						for (var i = 0; i < Values.Length; i++) Values[i] = ParseValue(ObjTyp, ValueList[i]);
						Lst.Clear();
						foreach (var V in Values) Lst.Add(V);
						// A list takes any number of values, and UpperBound follows that count;
						// with no values it becomes -1.
						Rec.UpperBound = Values.Length - 1;
					} else throw new InternalException();
					return;
				}

				Object Obj;
				if (ObjTyp == typeof(FormStateFix)) {
					// FormStateFix is stored as three values: the maximized flag, then X and Y.
					if (ValueList.Count != 3) ThrowIllegal();
					var FS = new FormStateFix();
					FS.Maximized = (Boolean)ParseValue(typeof(Boolean), ValueList[0]);
					FS.Location = new Point((Int32)ParseValue(typeof(Int32), ValueList[1]), (Int32)ParseValue(typeof(Int32), ValueList[2]));
					Obj = FS;
				} else
				if (ObjTyp == typeof(FormStateSize)) {
					// FormStateSize is stored as five values: the maximized flag, then the
					// rectangle's X, Y, width and height.
					if (ValueList.Count != 5) ThrowIllegal();
					var FS = new FormStateSize();
					FS.Maximized = (Boolean)ParseValue(typeof(Boolean), ValueList[0]);
					FS.Rectangle = new Rectangle((Int32)ParseValue(typeof(Int32), ValueList[1]), (Int32)ParseValue(typeof(Int32), ValueList[2]),
						(Int32)ParseValue(typeof(Int32), ValueList[3]), (Int32)ParseValue(typeof(Int32), ValueList[4]));
					Obj = FS;
				} else {
					if (ValueList.Count != 1) ThrowIllegal();
					Obj = ParseValue(ObjTyp, ValueList[0]);
				}
				Rec.Obj = Obj;

				if (Rec.ParentType == WalkClassFields.ParentTypes.Array) {
					((Array)Rec.Parent).SetValue(Obj, Rec.Index);
				} else
				if (Rec.ParentType == WalkClassFields.ParentTypes.List) {
					((IList)Rec.Parent)[Rec.Index] = Obj;
				} else
				if (Rec.Nested == null) {
					Rec.Field.SetValue(Rec.Parent, Obj);
				} else {
					// A field of a struct: set it in a copy, then store the copies back
					var Owners = new Object[Rec.Nested.Length + 1];
					// Struct fields return copies, so the chain is read downward from Parent, the
					// innermost field is set, and each copy is stored back upward. With Nested [a,
					// b], Owners holds Parent, Parent.a and Parent.a.b. The field is set in
					// Owners[2], then b is stored into Owners[1], then a into Owners[0].
					Owners[0] = Rec.Parent;
					for (var i = 0; i < Rec.Nested.Length; i++) Owners[i + 1] = Rec.Nested[i].GetValue(Owners[i]);
					Rec.Field.SetValue(Owners[Rec.Nested.Length], Obj);
					for (var i = Rec.Nested.Length - 1; i >= 0; i--) Rec.Nested[i].SetValue(Owners[i], Owners[i + 1]);
				}
			}

			private Object ParseValue(Type ObjTyp, String Val) {
				Object Obj = null;
				if (ObjTyp == typeof(Boolean)) {
					// A Boolean accepts only "1" or "0"; any other text leaves Obj null and fails
					// at the check at the end.
					if (Val == "1") Obj = true; else if (Val == "0") Obj = false;
				} else
				if (ObjTyp == typeof(Double) || ObjTyp == typeof(Single)) {
					Double D;
					if (Double.TryParse(Val, NumberStyles.Float, CultureInfo.InvariantCulture, out D)) {
						if (ObjTyp == typeof(Double)) Obj = D; else Obj = (Single)D;
					}
				} else
				if (ObjTyp == typeof(String)) {
					// Strings and StringBuilders are unescaped with the caret rules.
					Obj = Str.StringUnescapeCaret(Val);
				} else
				if (ObjTyp == typeof(StringBuilder)) {
					Obj = new StringBuilder(Str.StringUnescapeCaret(Val));
				} else
				if (ObjTyp.IsEnum && !ObjTyp.IsDefined(typeof(FlagsAttribute), false)) {
					// A plain enum must be a defined name, and Enum.IsDefined with a string
					// compares case-sensitively.
					if (Enum.IsDefined(ObjTyp, Val)) Obj = Enum.Parse(ObjTyp, Val);
				} else {
					// Integers, characters and flags, decimal or with 0x
					Type NumTyp = ObjTyp.IsEnum ? Enum.GetUnderlyingType(ObjTyp) : (ObjTyp == typeof(Char) ? typeof(UInt16) : ObjTyp);
					NumberStyles NS = CheckOptHex(ref Val);
					try {
						if (NS == NumberStyles.AllowHexSpecifier) {
							UInt64 U = UInt64.Parse(Val, NS, CultureInfo.InvariantCulture);
							// Convert.ChangeType throws on values out of range for the target,
							// such as 300 for a Byte, and the catch turns that into ThrowIllegal.
							Obj = Convert.ChangeType(U, NumTyp, CultureInfo.InvariantCulture);
						} else {
							Obj = Convert.ChangeType(Int64.Parse(Val, NS, CultureInfo.InvariantCulture), NumTyp, CultureInfo.InvariantCulture);
						}
					} catch (Exception) {
						ThrowIllegal();
					}
					// The UInt16 result is cast back to Char, and an enum is rebuilt from its
					// number.
					if (ObjTyp == typeof(Char)) Obj = (Char)(UInt16)Obj;
					else if (ObjTyp.IsEnum) Obj = Enum.ToObject(ObjTyp, Obj);
				}
				if (Obj == null) ThrowIllegal();
				return Obj;
			}
		}
	}
}
