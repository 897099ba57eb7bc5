// Stand-in code shared by the Aspose.Words, Aspose.Cells and Aspose.Slides stand-ins: zip and OLE
// reading, zip writing, and a minimal PDF writer. It is not part of any of those libraries.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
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

		/// <summary>
		/// The entries of a zip by name, or null when the bytes are not a zip.
		/// </summary>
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
					using (var s = e.Open())
					{
						r[e.FullName] = readAll(s);
					}
				}
			}
			return r;
		}

		/// <summary>
		/// Leaves the caller's stream open: the caller rewinds it after the save.
		/// </summary>
		public static void writeZip(Stream output, IDictionary<string, string> texts, IDictionary<string, byte[]> binaries = null)
		{
			using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
			{
				foreach (var e in texts)
				{
					addEntry(zip, e.Key, Encoding.UTF8.GetBytes(e.Value));
				}
				foreach (var e in binaries ?? new Dictionary<string, byte[]>())
				{
					addEntry(zip, e.Key, e.Value);
				}
			}
		}

		static void addEntry(ZipArchive zip, string name, byte[] data)
		{
			using (var s = zip.CreateEntry(name).Open())
			{
				s.Write(data, 0, data.Length);
			}
		}

		/// <summary>
		/// The root entries of an OLE compound file by name, with a stream's bytes or null for a
		/// storage; null when the bytes are not an OLE file.
		/// </summary>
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

		public const string relationshipsNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

		/// <summary>
		/// An Open Packaging content-types part: rels and xml by default, and an override a part.
		/// </summary>
		public static string contentTypes(params (string part, string type)[] overrides)
		{
			var r = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
					"<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>");
			foreach (var (part, type) in overrides)
			{
				r.Append($"<Override PartName=\"/{part}\" ContentType=\"{type}\"/>");
			}
			return r.Append("</Types>").ToString();
		}

		/// <summary>
		/// A relationships part with ids rId1, rId2... in order. A type without a scheme is one of
		/// the officeDocument relationship types.
		/// </summary>
		public static string relationships(params (string type, string target)[] targets)
		{
			var r = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
			for (var i = 0; i < targets.Length; ++i)
			{
				var type = targets[i].type.Contains(":") ? targets[i].type : relationshipsNs + "/" + targets[i].type;
				r.Append($"<Relationship Id=\"rId{i + 1}\" Type=\"{type}\" Target=\"{targets[i].target}\"/>");
			}
			return r.Append("</Relationships>").ToString();
		}

		public static string xmlEscape(string s)
		{
			return System.Security.SecurityElement.Escape(s ?? "");
		}

		public static string number(double d)
		{
			return d.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Writes each section's paragraphs on pages of its size in points, in Helvetica, wrapped
		/// to the page width; a full page goes on to a new one of the same size. For PDF/A-1b
		/// the catalog gets an XMP metadata stream that names part 1, conformance B.
		/// </summary>
		public static void writePdf(Stream output, IEnumerable<(float width, float height, IEnumerable<string> paragraphs)> sections, bool pdfA)
		{
			const float margin = 36, fontSize = 11, leading = 14;
			var objects = new List<string> { null, null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
			var kids = new StringBuilder();
			var count = 0;
			foreach (var (width, height, paragraphs) in sections)
			{
				var content = new StringBuilder();
				var y = height - margin;
				void addPage()
				{
					objects.Add(stream("", content.ToString()));
					objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {number(width)} {number(height)}] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count} 0 R >>");
					kids.Append($"{objects.Count} 0 R ");
					++count;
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
						content.Append($"BT /F1 {number(fontSize)} Tf {number(margin)} {number(y)} Td ({text}) Tj ET\n");
					}
				}
				addPage();
			}
			objects[0] = "<< /Type /Catalog /Pages 2 0 R" + (pdfA ? $" /Metadata {objects.Count + 1} 0 R >>" : " >>");
			objects[1] = $"<< /Type /Pages /Kids [{kids}] /Count {count} >>";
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
			var bytes = cp1252.GetBytes(pdf.ToString());
			output.Write(bytes, 0, bytes.Length);
		}

		static string stream(string dictionary, string data)
		{
			return $"<< {dictionary}/Length {data.Length} >>\nstream\n{data}\nendstream";
		}

		/// <summary>
		/// Breaks at spaces; width is in ems. Character widths are Helvetica's, roughly.
		/// </summary>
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
