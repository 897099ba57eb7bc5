// Stand-in for Aspose.Words, which is not served here: it reads and writes the text document
// formats itself, in plain form (paragraphs, page sizes, images), with only the members that
// src/TextDocConverter.cs calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LoadOptions = Aspose.Words.Loading.LoadOptions;
using Aspose.Words.Loading;
using Aspose.Words.Saving;
using HtmlAgilityPack;
using MimeKit;

namespace Aspose.Words
{
	public enum LoadFormat { Doc, Docx, Rtf, Odt, Html, Mhtml }

	public enum SaveFormat { Text, Docx, Rtf, Html, Mhtml, Pdf }

	public enum Orientation { Portrait, Landscape }

	/// <summary>
	/// An LCID; the stand-in's output does not depend on it.
	/// </summary>
	public enum EditingLanguage { }

	public class License
	{
		/// <summary>
		/// The stand-in has no licensing: every licence is refused.
		/// </summary>
		public void SetLicense(Stream stream)
		{
			throw new InvalidOperationException("The stand-in accepts no licence.");
		}
	}

	public class PageSetup
	{
		public Orientation Orientation { get; set; }
		public double PageWidth { get; set; } = 612;
		public double PageHeight { get; set; } = 792;
	}

	public class Section
	{
		public PageSetup PageSetup { get; } = new PageSetup();
		internal readonly List<string> paragraphs = new List<string>();
	}

	public class Document
	{
		static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
		static readonly Regex _rtfControl = new Regex(@"\G\\(?:([a-z]+)(-?\d+)? ?|'([0-9a-fA-F]{2})|(.))");
		readonly List<(string name, byte[] data)> _images = new List<(string, byte[])>();

		public LoadFormat OriginalLoadFormat { get; }
		/// <summary>
		/// The names of the signature entries found in the file.
		/// </summary>
		public List<string> DigitalSignatures { get; } = new List<string>();
		public bool HasMacros { get; private set; }
		public List<Section> Sections { get; } = new List<Section> { new Section() };

		/// <summary>
		/// The format is taken from the bytes. Documents without page data keep one Letter
		/// portrait section.
		/// </summary>
		public Document(Stream stream, LoadOptions loadOptions)
		{
			var data = Shared.readAll(stream);
			var zip = Shared.readZip(data);
			var ole = Shared.readOle(data);
			var text = Encoding.UTF8.GetString(data);
			if (ole != null)
			{
				OriginalLoadFormat = LoadFormat.Doc;
				DigitalSignatures.AddRange(ole.Keys.Where(k => k == "_signatures" || k == "_xmlsignatures"));
				HasMacros = ole.ContainsKey("Macros");
				loadDoc(ole);
			}
			else if (zip != null && zip.ContainsKey("word/document.xml"))
			{
				OriginalLoadFormat = LoadFormat.Docx;
				DigitalSignatures.AddRange(zip.Keys.Where(k => k.StartsWith("_xmlsignatures/")));
				HasMacros = zip.ContainsKey("word/vbaProject.bin");
				loadDocx(zip);
			}
			else if (zip != null && zip.TryGetValue("mimetype", out var mimeType) &&
					Encoding.ASCII.GetString(mimeType) == "application/vnd.oasis.opendocument.text")
			{
				OriginalLoadFormat = LoadFormat.Odt;
				var content = XDocument.Parse(Encoding.UTF8.GetString(zip["content.xml"]));
				XNamespace t = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
				foreach (var e in content.Descendants().Where(e => e.Name == t + "p" || e.Name == t + "h"))
				{
					add(e.Value);
				}
				_images.AddRange(zip.Where(e => e.Key.StartsWith("Pictures/")).Select(e => (Path.GetFileName(e.Key), e.Value)));
			}
			else if (zip != null)
			{
				throw new NotSupportedException("A zip that is not a text document.");
			}
			else if (text.StartsWith("{\\rtf"))
			{
				OriginalLoadFormat = LoadFormat.Rtf;
				loadRtf(text);
			}
			else if (Regex.IsMatch(text.Split(new[] { "\r\n\r\n", "\n\n" }, 2, StringSplitOptions.None)[0], "^MIME-Version:", RegexOptions.Multiline | RegexOptions.IgnoreCase))
			{
				OriginalLoadFormat = LoadFormat.Mhtml;
				var message = MimeMessage.Load(new MemoryStream(data));
				var parts = new Dictionary<string, (string, byte[])>();
				foreach (var part in message.BodyParts.OfType<MimePart>())
				{
					var bytes = new MemoryStream();
					part.Content?.DecodeTo(bytes);
					var location = part.ContentLocation?.OriginalString;
					var image = (part.FileName ?? Path.GetFileName(location ?? part.ContentId + "." + part.ContentType.MediaSubtype), bytes.ToArray());
					parts[location ?? ""] = image;
					parts["cid:" + part.ContentId] = image;
				}
				loadHtml(message.HtmlBody ?? "", src => parts.TryGetValue(src, out var image) ? image : (null, null));
			}
			else
			{
				OriginalLoadFormat = LoadFormat.Html;
				loadHtml(text, delegate (string src)
				{
					var path = Uri.UnescapeDataString(src);
					path = Path.IsPathRooted(path) ? path : Path.Combine(loadOptions.BaseUri ?? "", path);
					return File.Exists(path) ? (Path.GetFileName(path), File.ReadAllBytes(path)) : (null, null);
				});
			}
		}

		void add(string paragraph)
		{
			Sections[Sections.Count - 1].paragraphs.Add(paragraph);
		}

		/// <summary>
		/// The main text from the piece table of the CLX in the table stream.
		/// </summary>
		void loadDoc(Dictionary<string, byte[]> ole)
		{
			if (!ole.TryGetValue("WordDocument", out var wd))
			{
				throw new NotSupportedException("An OLE file that is not a Word document.");
			}
			var table = ole[(BitConverter.ToUInt16(wd, 0x0A) & 0x0200) != 0 ? "1Table" : "0Table"];
			int pos = BitConverter.ToInt32(wd, 0x1A2), ccpText = BitConverter.ToInt32(wd, 0x4C);
			while (table[pos] == 1)
			{
				pos += 3 + BitConverter.ToUInt16(table, pos + 1);
			}
			var n = (BitConverter.ToInt32(table, pos + 1) - 4) / 12;
			pos += 5;
			var text = new StringBuilder();
			for (var i = 0; i < n; ++i)
			{
				int start = BitConverter.ToInt32(table, pos + 4 * i), end = Math.Min(BitConverter.ToInt32(table, pos + 4 * i + 4), ccpText);
				var fc = BitConverter.ToUInt32(table, pos + 4 * (n + 1) + 8 * i + 2);
				if (end > start)
				{
					text.Append((fc & 0x40000000) != 0 ?
							Shared.cp1252.GetString(wd, (int)(fc & 0x3FFFFFFF) / 2, end - start) :
							Encoding.Unicode.GetString(wd, (int)fc, 2 * (end - start)));
				}
			}
			// A field is 0x13 code 0x14 result 0x15; the code is dropped, the result kept.
			var fields = new Stack<bool>();
			var paragraph = new StringBuilder();
			foreach (var c in text.ToString())
			{
				if (c == '\x13')
				{
					fields.Push(true);
				}
				else if (c == '\x14' && fields.Count > 0)
				{
					fields.Pop();
					fields.Push(false);
				}
				else if (c == '\x15' && fields.Count > 0)
				{
					fields.Pop();
				}
				else if (c == '\r' && !fields.Contains(true))
				{
					add(paragraph.ToString());
					paragraph.Clear();
				}
				else if ((c >= ' ' || c == '\t') && !fields.Contains(true))
				{
					paragraph.Append(c);
				}
			}
			if (paragraph.Length > 0)
			{
				add(paragraph.ToString());
			}
		}

		/// <summary>
		/// A paragraph's sectPr ends its section; the body's own sectPr sets the last one.
		/// </summary>
		void loadDocx(Dictionary<string, byte[]> zip)
		{
			var body = XDocument.Parse(Encoding.UTF8.GetString(zip["word/document.xml"])).Root.Element(W + "body");
			foreach (var p in body.Descendants(W + "p"))
			{
				add(string.Concat(p.Descendants().Select(e => e.Name == W + "t" ? e.Value : e.Name == W + "tab" ? "\t" : "")));
				var sectPr = p.Element(W + "pPr")?.Element(W + "sectPr");
				if (sectPr != null)
				{
					setPage(sectPr);
					Sections.Add(new Section());
				}
			}
			setPage(body.Element(W + "sectPr"));
			_images.AddRange(zip.Where(e => e.Key.StartsWith("word/media/")).Select(e => (Path.GetFileName(e.Key), e.Value)));
		}

		void setPage(XElement sectPr)
		{
			var size = sectPr?.Element(W + "pgSz");
			if (size != null)
			{
				var page = Sections[Sections.Count - 1].PageSetup;
				page.PageWidth = (double?)size.Attribute(W + "w") / 20 ?? page.PageWidth;
				page.PageHeight = (double?)size.Attribute(W + "h") / 20 ?? page.PageHeight;
				page.Orientation = (string)size.Attribute(W + "orient") == "landscape" ? Orientation.Landscape : Orientation.Portrait;
			}
		}

		/// <summary>
		/// Groups that hold no body text are skipped; \uN is followed by one fallback character,
		/// which is dropped.
		/// </summary>
		void loadRtf(string rtf)
		{
			var page = Sections[0].PageSetup;
			var groups = new Stack<bool>();
			var skip = false;
			var fallback = false;
			var paragraph = new StringBuilder();
			for (var i = 0; i < rtf.Length; ++i)
			{
				string s = null;
				if (rtf[i] == '{' || rtf[i] == '}')
				{
					if (rtf[i] == '{')
					{
						groups.Push(skip);
					}
					else if (groups.Count > 0)
					{
						skip = groups.Pop();
					}
					continue;
				}
				else if (rtf[i] != '\\')
				{
					s = rtf[i] == '\r' || rtf[i] == '\n' ? null : rtf[i].ToString();
				}
				else
				{
					var m = _rtfControl.Match(rtf, i);
					i += m.Length - 1;
					var n = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
					if (m.Groups[3].Success)
					{
						s = Shared.cp1252.GetString(new[] { Convert.ToByte(m.Groups[3].Value, 16) });
					}
					else if (m.Groups[4].Success)
					{
						s = m.Groups[4].Value == "~" ? "\u00A0" : "\\{}".Contains(m.Groups[4].Value) ? m.Groups[4].Value : null;
						skip |= m.Groups[4].Value == "*";
					}
					switch (m.Groups[1].Value)
					{
						case "fonttbl": case "colortbl": case "stylesheet": case "info": case "pict":
							skip = true;
							break;
						case "par": case "line":
							if (!skip)
							{
								add(paragraph.ToString());
								paragraph.Clear();
							}
							break;
						case "tab":
							s = "\t";
							break;
						case "u":
							if (!skip)
							{
								paragraph.Append((char)(n < 0 ? n + 65536 : n));
							}
							fallback = true;
							continue;
						case "paperw": case "pgwsxn":
							page.PageWidth = n / 20.0;
							break;
						case "paperh": case "pghsxn":
							page.PageHeight = n / 20.0;
							break;
						case "landscape": case "lndscpsxn":
							page.Orientation = Orientation.Landscape;
							break;
					}
				}
				if (s != null && !skip && !fallback)
				{
					paragraph.Append(s);
				}
				fallback &= s == null;
			}
			if (paragraph.Length > 0)
			{
				add(paragraph.ToString());
			}
		}

		/// <summary>
		/// Paragraphs break at block elements and br. findImage gives an img src's file name and
		/// bytes, or nulls when it cannot be found; a data: URI is decoded here.
		/// </summary>
		void loadHtml(string html, Func<string, (string name, byte[] data)> findImage)
		{
			var page = new HtmlDocument();
			page.LoadHtml(html);
			var paragraph = new StringBuilder();
			void flush()
			{
				var s = Regex.Replace(paragraph.ToString(), @"\s+", " ").Trim();
				if (s.Length > 0)
				{
					add(s);
				}
				paragraph.Clear();
			}
			void walk(HtmlNode node)
			{
				foreach (var n in node.ChildNodes)
				{
					if (n.NodeType == HtmlNodeType.Text)
					{
						paragraph.Append(HtmlEntity.DeEntitize(n.InnerText));
					}
					else if (n.Name == "img")
					{
						var src = n.GetAttributeValue("src", "");
						var m = Regex.Match(src, @"^data:([\w/+.-]*)(;base64)?,(.*)$", RegexOptions.Singleline);
						(string name, byte[] data) image = !m.Success ? findImage(src) :
								($"image{_images.Count + 1}.{m.Groups[1].Value.Split('/').Last()}",
								m.Groups[2].Success ? Convert.FromBase64String(m.Groups[3].Value) : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(m.Groups[3].Value)));
						if (image.data != null)
						{
							_images.Add(image);
						}
					}
					else if (n.NodeType == HtmlNodeType.Element && !Regex.IsMatch(n.Name, "^(head|script|style)$"))
					{
						var block = Regex.IsMatch(n.Name, "^(p|div|br|h[1-6]|li|t[rdh]|pre|blockquote|d[dt])$");
						if (block)
						{
							flush();
						}
						walk(n);
						if (block)
						{
							flush();
						}
					}
				}
			}
			walk(page.DocumentNode);
			flush();
		}

		public void RemoveMacros()
		{
			HasMacros = false;
		}

		IEnumerable<string> paragraphs()
		{
			return Sections.SelectMany(s => s.paragraphs);
		}

		public void Save(Stream stream, SaveFormat saveFormat)
		{
			var body = new StringBuilder();
			switch (saveFormat)
			{
				case SaveFormat.Text:
					body.Append(string.Join("\r\n", paragraphs()));
					break;
				case SaveFormat.Rtf:
					body.Append("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Helvetica;}}\n");
					foreach (var section in Sections)
					{
						var page = section.PageSetup;
						body.Append($"{(section != Sections[0] ? "\\sect" : "")}\\sectd\\pgwsxn{(int)(page.PageWidth * 20)}\\pghsxn{(int)(page.PageHeight * 20)}{(page.Orientation == Orientation.Landscape ? "\\lndscpsxn" : "")}\n");
						foreach (var p in section.paragraphs)
						{
							body.Append(Regex.Replace(p, @"[\\{}]", "\\$0").Replace("\t", "\\tab "));
							body.Append("\\par\n");
						}
					}
					body = new StringBuilder(Regex.Replace(body.Append('}').ToString(), @"[^\x00-\x7F]", c => $"\\u{(short)c.Value[0]}?"));
					break;
				case SaveFormat.Docx:
					saveDocx(stream);
					return;
				case SaveFormat.Pdf:
					Shared.writePdf(stream, Sections.Select(s => ((float)s.PageSetup.PageWidth, (float)s.PageSetup.PageHeight, (IEnumerable<string>)s.paragraphs)), false);
					return;
				default:
					Save(stream, new HtmlSaveOptions(saveFormat));
					return;
			}
			var bytes = Encoding.UTF8.GetBytes(body.ToString());
			stream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// The last paragraph of each section but the last carries that section's sectPr.
		/// </summary>
		void saveDocx(Stream stream)
		{
			var body = new StringBuilder($"<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"{W}\"><w:body>");
			for (var k = 0; k < Sections.Count; ++k)
			{
				var page = Sections[k].PageSetup;
				var ps = Sections[k].paragraphs;
				var last = k == Sections.Count - 1;
				var sectPr = $"<w:sectPr><w:pgSz w:w=\"{(int)(page.PageWidth * 20)}\" w:h=\"{(int)(page.PageHeight * 20)}\"" +
						(page.Orientation == Orientation.Landscape ? " w:orient=\"landscape\"/>" : "/>") + "</w:sectPr>";
				for (var j = 0; j < ps.Count || !last && j == 0; ++j)
				{
					body.Append("<w:p>" + (!last && j >= ps.Count - 1 ? "<w:pPr>" + sectPr + "</w:pPr>" : "") +
							$"<w:r><w:t xml:space=\"preserve\">{Shared.xmlEscape(j < ps.Count ? ps[j] : "")}</w:t></w:r></w:p>");
				}
				body.Append(last ? sectPr : "");
			}
			Shared.writeZip(stream, new Dictionary<string, string>
			{
				["[Content_Types].xml"] = Shared.contentTypes(("word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml")),
				["_rels/.rels"] = Shared.relationships(("officeDocument", "word/document.xml")),
				["word/document.xml"] = body.Append("</w:body></w:document>").ToString()
			});
		}

		/// <summary>
		/// Html writes the images into ImagesFolder, or into the stream that the callback gives,
		/// or, without ImagesFolder, inline as data: URIs. Mhtml puts them in the MIME message.
		/// </summary>
		public void Save(Stream stream, HtmlSaveOptions saveOptions)
		{
			var mhtml = saveOptions.saveFormat == SaveFormat.Mhtml;
			var page = Sections[0].PageSetup;
			var html = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\">" + (saveOptions.ExportPageSetup ?
					$"<style>@page {{ size: {Shared.number(page.PageWidth)}pt {Shared.number(page.PageHeight)}pt }}</style>" : "") + "</head><body>\n");
			foreach (var p in paragraphs())
			{
				html.Append($"<p>{WebUtility.HtmlEncode(p)}</p>\n");
			}
			foreach (var (name, data) in _images)
			{
				var src = mhtml ? name : $"data:{MimeTypes.GetMimeType(name)};base64,{Convert.ToBase64String(data)}";
				if (!mhtml && saveOptions.ImagesFolder != null)
				{
					var args = new ImageSavingArgs(name);
					saveOptions.ImageSavingCallback?.ImageSaving(args);
					if (args.ImageStream == null)
					{
						Directory.CreateDirectory(saveOptions.ImagesFolder);
					}
					using (var s = args.ImageStream ?? File.Create(Path.Combine(saveOptions.ImagesFolder, name)))
					{
						s.Write(data, 0, data.Length);
					}
					src = saveOptions.ImagesFolder + "/" + name;
				}
				html.Append($"<img src=\"{WebUtility.HtmlEncode(src)}\">\n");
			}
			html.Append("</body></html>\n");
			if (!mhtml)
			{
				var bytes = Encoding.UTF8.GetBytes(html.ToString());
				stream.Write(bytes, 0, bytes.Length);
				return;
			}
			var related = new MultipartRelated();
			related.Root = new TextPart("html") { Text = html.ToString(), ContentTransferEncoding = ContentEncoding.QuotedPrintable };
			foreach (var (name, data) in _images)
			{
				related.Add(new MimePart(MimeTypes.GetMimeType(name))
				{
					Content = new MimeContent(new MemoryStream(data)),
					ContentTransferEncoding = ContentEncoding.Base64,
					ContentLocation = new Uri(name, UriKind.Relative)
				});
			}
			new MimeMessage { Body = related }.WriteTo(stream);
		}
	}
}

namespace Aspose.Words.Loading
{
	public class LanguagePreferences
	{
		public EditingLanguage DefaultEditingLanguage { get; set; }
	}

	public class LoadOptions
	{
		/// <summary>
		/// The folder that relative image paths in HTML are read from.
		/// </summary>
		public string BaseUri { get; set; }
		public LanguagePreferences LanguagePreferences { get; } = new LanguagePreferences();
	}
}

namespace Aspose.Words.Saving
{
	public class ImageSavingArgs
	{
		internal ImageSavingArgs(string imageFileName)
		{
			ImageFileName = imageFileName;
		}

		public string ImageFileName { get; }
		/// <summary>
		/// Set by the callback to take the image's bytes; closed after they are written.
		/// </summary>
		public Stream ImageStream { get; set; }
	}

	public interface IImageSavingCallback
	{
		void ImageSaving(ImageSavingArgs args);
	}

	public class HtmlSaveOptions
	{
		internal readonly SaveFormat saveFormat;

		public HtmlSaveOptions()
			: this(SaveFormat.Html)
		{
		}

		public HtmlSaveOptions(SaveFormat saveFormat)
		{
			this.saveFormat = saveFormat;
		}

		public bool ExportPageSetup { get; set; }
		public string ImagesFolder { get; set; }
		public IImageSavingCallback ImageSavingCallback { get; set; }
	}
}

namespace Aspose.Words.Fonts
{
	/// <summary>
	/// Kept for the converter: the stand-in's PDF draws all text in one standard font, so these
	/// settings change no output.
	/// </summary>
	public class FontSettings
	{
		public static FontSettings DefaultInstance { get; } = new FontSettings();
		public FontSubstitutionSettings SubstitutionSettings { get; } = new FontSubstitutionSettings();
	}

	public class FontSubstitutionSettings
	{
		public FontInfoSubstitutionRule FontInfoSubstitution { get; } = new FontInfoSubstitutionRule();
		public TableSubstitutionRule TableSubstitution { get; } = new TableSubstitutionRule();
	}

	public class FontInfoSubstitutionRule
	{
		public bool Enabled { get; set; }
	}

	public class TableSubstitutionRule
	{
		readonly Dictionary<string, string[]> _substitutes = new Dictionary<string, string[]>();

		public void AddSubstitutes(string originalFontName, string[] substituteFontNames)
		{
			_substitutes[originalFontName] = substituteFontNames;
		}
	}
}
