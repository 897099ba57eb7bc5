// Stand-in for Aspose.Cells (not served here): sheets of strings and numbers read and written in
// plain form, with the members that src/SpreadsheetDocConverter.cs calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ExcelDataReader;

namespace Aspose.Cells
{
	public enum FileFormatType { Excel97To2003, Xlsx, Xlsb, Ods }

	public enum SaveFormat { Xlsx, Xlsm, Xlsb, Pdf }

	// Refuses every licence.
	public class License
	{
		public void SetLicense(Stream stream)
		{
			throw new InvalidOperationException("The stand-in accepts no licence.");
		}
	}

	// Kept, but the stand-in's PDF draws all text in one standard font: they change no output.
	public static class FontConfigs
	{
		public static bool PreferSystemFontSubstitutes { get; set; }

		public static void SetFontSubstitutes(string originalFontName, string[] substituteFontNames)
		{
		}
	}

	public abstract class SaveOptions
	{
	}

	public class TxtSaveOptions : SaveOptions
	{
		public char Separator { get; set; }
	}

	public class PdfSaveOptions : SaveOptions
	{
		public Rendering.PdfCompliance Compliance { get; set; }
	}

	public class Worksheet
	{
		internal readonly string name;
		// Cells: a string, a double or null.
		internal readonly List<List<object>> rows = new List<List<object>>();

		internal Worksheet(string name)
		{
			this.name = name;
		}

		// Adds nothing for an empty value, so no trailing empty rows or cells.
		internal void set(int row, int column, object value)
		{
			if (value == null || value as string == "")
			{
				return;
			}
			while (rows.Count <= row)
			{
				rows.Add(new List<object>());
			}
			while (rows[row].Count <= column)
			{
				rows[row].Add(null);
			}
			rows[row][column] = value;
		}

		// No row heights are kept, so every row already fits.
		public void AutoFitRows(bool onlyAuto)
		{
		}
	}

	public class WorksheetCollection : List<Worksheet>
	{
		public int ActiveSheetIndex { get; set; }
	}

	public class Workbook
	{
		const string SpreadsheetMl = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
		byte[] _vbaProject;

		public FileFormatType FileFormat { get; }
		public bool IsDigitallySigned { get; }
		public bool HasMacro { get; private set; }
		public WorksheetCollection Worksheets { get; } = new WorksheetCollection();

		// The format comes from the bytes.
		public Workbook(Stream stream)
		{
			var data = Shared.readAll(stream);
			var zip = Shared.readZip(data);
			var ole = Shared.readOle(data);
			if (ole != null && (ole.ContainsKey("Workbook") || ole.ContainsKey("Book")))
			{
				FileFormat = FileFormatType.Excel97To2003;
				IsDigitallySigned = Shared.signatures(ole.Keys).Any();
				HasMacro = ole.ContainsKey("_VBA_PROJECT_CUR");
				read(data);
				return;
			}
			if (zip == null)
			{
				throw new NotSupportedException("Not a spreadsheet.");
			}
			IsDigitallySigned = Shared.signatures(zip.Keys).Any();
			HasMacro = zip.TryGetValue("xl/vbaProject.bin", out _vbaProject);
			if (zip.ContainsKey("xl/workbook.xml"))
			{
				FileFormat = FileFormatType.Xlsx;
				read(data);
			}
			else if (zip.ContainsKey("xl/workbook.bin"))
			{
				FileFormat = FileFormatType.Xlsb;
				readXlsb(zip);
			}
			else if (zip.TryGetValue("mimetype", out var mimeType) &&
					Encoding.ASCII.GetString(mimeType) == "application/vnd.oasis.opendocument.spreadsheet")
			{
				FileFormat = FileFormatType.Ods;
				readOds(zip);
			}
			else
			{
				throw new NotSupportedException("A zip that is not a spreadsheet.");
			}
		}

		void read(byte[] data)
		{
			using (var reader = ExcelReaderFactory.CreateReader(new MemoryStream(data)))
			{
				do
				{
					var sheet = new Worksheet(reader.Name);
					for (var r = 0; reader.Read(); ++r)
					{
						for (var c = 0; c < reader.FieldCount; ++c)
						{
							var v = reader.GetValue(c);
							sheet.set(r, c, v is string || v == null ? v : v is bool b ? (b ? "TRUE" : "FALSE") :
									v is DateTime d ? d.ToOADate() : Convert.ToDouble(v));
						}
					}
					Worksheets.Add(sheet);
				}
				while (reader.NextResult());
			}
		}

		// A type and a size, both 7-bit variable-length numbers, then the payload.
		static List<(int type, byte[] data)> records(byte[] part)
		{
			var r = new List<(int, byte[])>();
			var pos = 0;
			int number()
			{
				var value = 0;
				for (var shift = 0; ; shift += 7)
				{
					var b = part[pos++];
					value |= (b & 0x7F) << shift;
					if (b < 0x80)
					{
						return value;
					}
				}
			}
			while (pos < part.Length)
			{
				int type = number(), size = number();
				r.Add((type, part.AsSpan(pos, size).ToArray()));
				pos += size;
			}
			return r;
		}

		static string wideString(byte[] data, int pos)
		{
			return Encoding.Unicode.GetString(data, pos + 4, 2 * BitConverter.ToInt32(data, pos));
		}

		void readXlsb(Dictionary<string, byte[]> zip)
		{
			var targets = XDocument.Load(new MemoryStream(zip["xl/_rels/workbook.bin.rels"])).Root.Elements()
					.ToDictionary(e => (string)e.Attribute("Id"), e => (string)e.Attribute("Target"));
			var strings = zip.TryGetValue("xl/sharedStrings.bin", out var sst) ?
					records(sst).Where(x => x.type == 19).Select(x => wideString(x.data, 1)).ToList() : new List<string>();
			foreach (var (_, bundle) in records(zip["xl/workbook.bin"]).Where(x => x.type == 156))
			{
				var id = wideString(bundle, 8);
				var sheet = new Worksheet(wideString(bundle, 12 + 2 * id.Length));
				var target = targets[id];
				var row = 0;
				foreach (var (type, d) in records(zip[target.StartsWith("/") ? target.Substring(1) : "xl/" + target]))
				{
					if (type == 0)
					{
						row = BitConverter.ToInt32(d, 0);
					}
					else if (type <= 10)
					{
						var rk = type == 2 ? BitConverter.ToInt32(d, 8) : 0;
						double rkValue = (rk & 2) != 0 ? rk >> 2 : BitConverter.Int64BitsToDouble((long)(rk & ~3) << 32);
						sheet.set(row, BitConverter.ToInt32(d, 0),
								type == 2 ? ((rk & 1) != 0 ? rkValue / 100 : rkValue) :
								type == 4 || type == 10 ? (d[8] != 0 ? "TRUE" : "FALSE") :
								type == 5 || type == 9 ? BitConverter.ToDouble(d, 8) :
								type == 6 || type == 8 ? wideString(d, 8) :
								type == 7 ? strings[BitConverter.ToInt32(d, 8)] : null);
					}
				}
				Worksheets.Add(sheet);
			}
		}

		void readOds(Dictionary<string, byte[]> zip)
		{
			XNamespace table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
			XNamespace office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
			XNamespace text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
			var content = XDocument.Load(new MemoryStream(zip["content.xml"]));
			foreach (var t in content.Descendants(table + "table"))
			{
				var sheet = new Worksheet((string)t.Attribute(table + "name"));
				var r = 0;
				foreach (var row in t.Descendants(table + "table-row"))
				{
					var rowRepeat = (int?)row.Attribute(table + "number-rows-repeated") ?? 1;
					var c = 0;
					foreach (var cell in row.Elements().Where(e => e.Name == table + "table-cell" || e.Name == table + "covered-table-cell"))
					{
						var repeat = (int?)cell.Attribute(table + "number-columns-repeated") ?? 1;
						var number = (double?)cell.Attribute(office + "value");
						object value = number.HasValue ? number : string.Join("\n", cell.Elements(text + "p").Select(p => p.Value));
						for (var i = 0; i < rowRepeat * repeat && value as string != ""; ++i)
						{
							sheet.set(r + i / repeat, c + i % repeat, value);
						}
						c += repeat;
					}
					r += rowRepeat;
				}
				Worksheets.Add(sheet);
			}
		}

		public void RemoveMacro()
		{
			HasMacro = false;
			_vbaProject = null;
		}

		public void Save(Stream stream, SaveFormat saveFormat)
		{
			if (saveFormat == SaveFormat.Pdf)
			{
				Save(stream, new PdfSaveOptions());
			}
			else if (saveFormat == SaveFormat.Xlsb)
			{
				saveXlsb(stream);
			}
			else
			{
				saveXlsx(stream, saveFormat == SaveFormat.Xlsm);
			}
		}

		public void Save(Stream stream, SaveOptions saveOptions)
		{
			if (saveOptions is TxtSaveOptions txt)
			{
				Shared.writeText(stream, string.Concat(Worksheets[Worksheets.ActiveSheetIndex].rows.Select(
						row => string.Join(txt.Separator, row.Select(cellText)) + "\r\n")));
			}
			else
			{
				Shared.writePdf(stream, Worksheets.Select(s => (612f, 792f, s.rows.Select(row => string.Join("   ", row.Select(cellText))))),
						((PdfSaveOptions)saveOptions).Compliance == Rendering.PdfCompliance.PdfA1b);
			}
		}

		static string cellText(object value)
		{
			return value is double d ? Shared.number(d) : (string)value ?? "";
		}

		void saveXlsx(Stream stream, bool xlsm)
		{
			var parts = new List<(string, string, string, object)>();
			var sheets = new StringBuilder();
			for (var i = 0; i < Worksheets.Count; ++i)
			{
				sheets.Append($"<sheet name=\"{Shared.xmlEscape(Worksheets[i].name)}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>");
				var xml = new StringBuilder($"<worksheet xmlns=\"{SpreadsheetMl}\"><sheetData>");
				var rows = Worksheets[i].rows;
				for (var r = 0; r < rows.Count; ++r)
				{
					xml.Append($"<row r=\"{r + 1}\">");
					foreach (var v in rows[r])
					{
						xml.Append(v is double d ? $"<c><v>{Shared.number(d)}</v></c>" :
								v == null ? "<c/>" : $"<c t=\"inlineStr\"><is><t>{Shared.xmlEscape((string)v)}</t></is></c>");
					}
					xml.Append("</row>");
				}
				parts.Add(($"xl/worksheets/sheet{i + 1}.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml", "worksheet",
						xml.Append("</sheetData></worksheet>").ToString()));
			}
			if (xlsm && _vbaProject != null)
			{
				parts.Add(("xl/vbaProject.bin", "application/vnd.ms-office.vbaProject", "http://schemas.microsoft.com/office/2006/relationships/vbaProject", _vbaProject));
			}
			Shared.writePackage(stream, "xl/workbook.xml", xlsm ? "application/vnd.ms-excel.sheet.macroEnabled.main+xml" :
					"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml",
					$"<workbook xmlns=\"{SpreadsheetMl}\" xmlns:r=\"{Shared.relationshipsNs}\">" +
					$"<bookViews><workbookView activeTab=\"{Worksheets.ActiveSheetIndex}\"/></bookViews><sheets>{sheets}</sheets></workbook>", parts);
		}

		static byte[] record(int type, params byte[][] payload)
		{
			var r = new List<byte>();
			var data = payload.SelectMany(p => p).ToArray();
			foreach (var n in new[] { type, data.Length })
			{
				for (var v = n; ; v >>= 7)
				{
					r.Add((byte)(v & 0x7F | (v > 0x7F ? 0x80 : 0)));
					if (v <= 0x7F)
					{
						break;
					}
				}
			}
			r.AddRange(data);
			return r.ToArray();
		}

		static byte[] wide(string s)
		{
			return BitConverter.GetBytes(s.Length).Concat(Encoding.Unicode.GetBytes(s)).ToArray();
		}

		void saveXlsb(Stream stream)
		{
			var parts = new List<(string, string, string, object)>();
			var book = new List<byte>(record(131).Concat(record(143)));
			for (var i = 0; i < Worksheets.Count; ++i)
			{
				book.AddRange(record(156, new byte[4], BitConverter.GetBytes(i + 1), wide($"rId{i + 1}"), wide(Worksheets[i].name)));
				var sheet = new List<byte>(record(129).Concat(record(145)));
				var rows = Worksheets[i].rows;
				for (var r = 0; r < rows.Count; ++r)
				{
					sheet.AddRange(record(0, BitConverter.GetBytes(r), new byte[13]));
					for (var c = 0; c < rows[r].Count; ++c)
					{
						var cell = BitConverter.GetBytes(c).Concat(new byte[4]).ToArray();
						sheet.AddRange(rows[r][c] is double d ? record(5, cell, BitConverter.GetBytes(d)) :
								rows[r][c] is string s ? record(6, cell, wide(s)) : new byte[0]);
					}
				}
				parts.Add(($"xl/worksheets/sheet{i + 1}.bin", "application/vnd.ms-excel.worksheet", "worksheet", sheet.Concat(record(146)).Concat(record(130)).ToArray()));
			}
			Shared.writePackage(stream, "xl/workbook.bin", "application/vnd.ms-excel.sheet.binary.macroEnabled.main",
					book.Concat(record(144)).Concat(record(132)).ToArray(), parts);
		}
	}
}

namespace Aspose.Cells.Rendering
{
	// 0 is no compliance.
	public enum PdfCompliance { PdfA1b = 1 }
}
