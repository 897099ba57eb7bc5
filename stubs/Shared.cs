// Stand-in helper for the Aspose.Words, Aspose.Cells and Aspose.Slides stand-ins: zip, OLE and PDF.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using OpenMcdf;

namespace Aspose
{
	internal static class Shared
	{
		public static readonly Encoding cp1252;

		static Shared()
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			cp1252 = Encoding.GetEncoding(1252);
		}

		public static byte[] readAll(Stream stream)
		{
			var m = new MemoryStream();
			stream.CopyTo(m);
			return m.ToArray();
		}

		// null when the bytes are not a zip.
		public static Dictionary<string, byte[]> readZip(byte[] data)
		{
			if (data.Length < 4 || data[0] != 'P' || data[1] != 'K')
			{
				return null;
			}
			var r = new Dictionary<string, byte[]>();
			using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
			{
				foreach (var e in zip.Entries)
				{
					r[e.FullName] = readAll(e.Open());
				}
			}
			return r;
		}

		// The root entries with a stream's bytes, or null for a storage; null when not an OLE file.
		public static Dictionary<string, byte[]> readOle(byte[] data)
		{
			if (data.Length < 8 || System.BitConverter.ToUInt64(data, 0) != 0xE11AB1A1E011CFD0)
			{
				return null;
			}
			var r = new Dictionary<string, byte[]>();
			using (var root = RootStorage.Open(new MemoryStream(data), StorageModeFlags.None))
			{
				foreach (var e in root.EnumerateEntries())
				{
					r[e.Name] = e.Type == EntryType.Stream ? readAll(root.OpenStream(e.Name)) : null;
				}
			}
			return r;
		}

		// Signature entries: of an OLE file at its root, of a zip under _xmlsignatures/.
		public static IEnumerable<string> signatures(IEnumerable<string> names)
		{
			return names.Where(k => k == "_signatures" || k.StartsWith("_xmlsignatures"));
		}

		public const string relationshipsNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

		// An Open Packaging zip: the main part, and the parts related to it with ids rId1, rId2...
		// in order; a relation without a scheme is an officeDocument one. A part's data is a
		// string or bytes. Leaves the stream open: the converter rewinds it after the save.
		public static void writePackage(Stream output, string main, string mainType, object mainData,
				List<(string name, string type, string relation, object data)> parts)
		{
			var types = new StringBuilder($"<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
					"<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
					$"<Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/{main}\" ContentType=\"{mainType}\"/>");
			var folder = Path.GetDirectoryName(main);
			var relations = new List<(string, string)>();
			foreach (var part in parts)
			{
				types.Append($"<Override PartName=\"/{part.name}\" ContentType=\"{part.type}\"/>");
				relations.Add((part.relation, Path.GetRelativePath(folder, part.name)));
			}
			parts.Add(("[Content_Types].xml", null, null, types.Append("</Types>").ToString()));
			parts.Add(("_rels/.rels", null, null, relationships(new List<(string, string)> { ("officeDocument", main) })));
			parts.Add(($"{folder}/_rels/{Path.GetFileName(main)}.rels", null, null, relationships(relations)));
			parts.Add((main, null, null, mainData));
			using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
			{
				foreach (var part in parts)
				{
					using (var s = zip.CreateEntry(part.name).Open())
					{
						s.Write(part.data as byte[] ?? Encoding.UTF8.GetBytes((string)part.data));
					}
				}
			}
		}

		static string relationships(List<(string type, string target)> targets)
		{
			var r = new StringBuilder("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
			for (var i = 0; i < targets.Count; ++i)
			{
				var type = targets[i].type.Contains(":") ? targets[i].type : relationshipsNs + "/" + targets[i].type;
				r.Append($"<Relationship Id=\"rId{i + 1}\" Type=\"{type}\" Target=\"{targets[i].target}\"/>");
			}
			return r.Append("</Relationships>").ToString();
		}

		public static void writeText(Stream output, string text)
		{
			output.Write(Encoding.UTF8.GetBytes(text));
		}

		public static string xmlEscape(string s)
		{
			return System.Security.SecurityElement.Escape(s ?? "");
		}

		public static string number(double d)
		{
			return d.ToString(CultureInfo.InvariantCulture);
		}

		// Each section on pages of its size in points, text in Helvetica wrapped to the width.
		public static void writePdf(Stream output, IEnumerable<(float width, float height, IEnumerable<string> paragraphs)> sections, bool pdfA)
		{
			const float margin = 36, fontSize = 11, leading = 14;
			var objects = new List<string> { null, null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
			var kids = new StringBuilder();
			foreach (var (width, height, paragraphs) in sections)
			{
				var content = new StringBuilder();
				var y = height - margin;
				void addPage()
				{
					objects.Add(stream("", content.ToString()));
					objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {number(width)} {number(height)}] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count} 0 R >>");
					kids.Append($"{objects.Count} 0 R ");
					content.Clear();
					y = height - margin;
				}
				foreach (var paragraph in paragraphs)
				{
					foreach (var line in wrap(paragraph.Replace('\t', ' '), (width - 2 * margin) / fontSize))
					{
						if (y - leading < margin && content.Length > 0)
						{
							addPage();
						}
						y -= leading;
						var text = line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
						content.Append($"BT /F1 11 Tf 36 {number(y)} Td ({text}) Tj ET\n");
					}
				}
				addPage();
			}
			objects[0] = "<< /Type /Catalog /Pages 2 0 R" + (pdfA ? $" /Metadata {objects.Count + 1} 0 R >>" : " >>");
			objects[1] = $"<< /Type /Pages /Kids [{kids}] /Count {(objects.Count - 3) / 2} >>";
			if (pdfA)
			{
				objects.Add(stream("/Type /Metadata /Subtype /XML ", "<?xpacket begin=\"\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>" +
						"<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">" +
						"<rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\">" +
						"<pdfaid:part>1</pdfaid:part><pdfaid:conformance>B</pdfaid:conformance></rdf:Description></rdf:RDF></x:xmpmeta><?xpacket end=\"w\"?>"));
			}
			// WinAnsi is one byte a character, so string offsets are byte offsets.
			var pdf = new StringBuilder("%PDF-1.4\n");
			var xref = new StringBuilder($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
			for (var i = 0; i < objects.Count; ++i)
			{
				xref.Append($"{pdf.Length:D10} 00000 n \n");
				pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
			}
			pdf.Append($"{xref}trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{pdf.Length}\n%%EOF\n");
			output.Write(cp1252.GetBytes(pdf.ToString()));
		}

		static string stream(string dictionary, string data)
		{
			return $"<< {dictionary}/Length {data.Length} >>\nstream\n{data}\nendstream";
		}

		// Width in ems; character widths are Helvetica's, roughly.
		static IEnumerable<string> wrap(string text, float width)
		{
			var line = "";
			foreach (var word in text.Split(' '))
			{
				var next = line.Length == 0 ? word : line + " " + word;
				var ems = 0f;
				foreach (var c in next)
				{
					ems += "il.,:;'!| ".IndexOf(c) >= 0 ? .28f : char.IsUpper(c) || c == 'm' || c == 'w' ? .83f : .56f;
				}
				if (line.Length > 0 && ems > width)
				{
					yield return line;
					next = word;
				}
				line = next;
			}
			yield return line;
		}
	}
}
