using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace Teltavan
{
	/// <summary>
	/// Texts kept as raw deflate resources. A text for SetClassValues has one section for
	/// each string field of the target: a line "@@" + field name, then the lines of the text.
	/// </summary>
	public class DeflateResource
	{
		private List<WalkClassFields.Record> Recs;

		public DeflateResource(object Target)
		{
			Recs = new List<WalkClassFields.Record>(64);
			new WalkClassFields(Recs, true).Start(Target.GetType(), Target);
		}

		/// <summary>The text of a raw deflate resource of the assembly.</summary>
		public static string ReadFile(Assembly Asm, string ResourceName)
		{
			Stream s = Asm.GetManifestResourceStream(ResourceName);
			if (s == null)
				throw new InternalException("Missing resource \"" + ResourceName + "\".");
			using (DeflateStream ds = new DeflateStream(s, CompressionMode.Decompress))
			{
				using (StreamReader sr = new StreamReader(ds, Encoding.UTF8, true))
				{
					return sr.ReadToEnd();
				}
			}
		}

		/// <summary>Sets each field named by a section to the section's text, lines ending with CR LF.</summary>
		public void SetClassValues(string Text)
		{
			StringBuilder Value = new StringBuilder(4096);
			string Key = null;
			using (StringReader sr = new StringReader(Text))
			{
				string Line;
				while ((Line = sr.ReadLine()) != null)
				{
					if (Line.StartsWith("@@", StringComparison.Ordinal))
					{
						SetValue(Key, Value);
						Key = Line.Substring(2).Trim();
						continue;
					}
					if (Key == null)
					{
						if (Line.Trim().Length > 0)
							throw new InternalException("Text before the first section.");
						continue;
					}
					Value.Append(Line).Append("\r\n");
				}
			}
			SetValue(Key, Value);
		}

		private void SetValue(string Key, StringBuilder Value)
		{
			if (Key == null)
				return;
			int i = Recs.BinarySearch(new WalkClassFields.Record(Key));
			if (i < 0)
				throw new InternalException("Unknown section \"" + Key + "\".");
			if (Recs[i].Used)
				throw new InternalException("Duplicate section \"" + Key + "\".");
			Recs[i].Used = true;
			Recs[i].Field.SetValue(Recs[i].Parent, Value.ToString());
			Value.Length = 0;
		}
	}
}
