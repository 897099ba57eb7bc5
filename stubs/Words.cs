// Stand-in for Aspose.Words (not served here): text documents read and written in plain form
// (paragraphs, page sizes, images), with the members that src/TextDocConverter.cs calls.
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

	// An LCID; no output depends on it.
	public enum EditingLanguage { }

	// Refuses every licence.
	public class License
	{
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
		static readonly Regex _rtfToken = new Regex(@"\\([a-z]+)(-?\d+)? ?|\\'([0-9a-fA-F]{2})|\\(.)|(.)", RegexOptions.Singleline);
		readonly List<(string name, byte[] data)> _images = new List<(string, byte[])>();

		public LoadFormat OriginalLoadFormat { get; }
		// The signature entries' names.
		public List<string> DigitalSignatures { get; } = new List<string>();
		public bool HasMacros { get; private set; }
		public List<Section> Sections { get; } = new List<Section> { new Section() };

		// The format comes from the bytes; without page data, one Letter portrait section.
		public Document(Stream stream, LoadOptions loadOptions)
		{
			var data = Shared.readAll(stream);
			var zip = Shared.readZip(data);
			var ole = Shared.readOle(data);
			var text = Encoding.UTF8.GetString(data);
			if (ole != null)
			{
				OriginalLoadFormat = LoadFormat.Doc;
				DigitalSignatures.AddRange(Shared.signatures(ole.Keys));
				HasMacros = ole.ContainsKey("Macros");
				loadDoc(ole);
			}
			else if (zip != null && zip.ContainsKey("word/document.xml"))
			{
				OriginalLoadFormat = LoadFormat.Docx;
				DigitalSignatures.AddRange(Shared.signatures(zip.Keys));
				HasMacros = zip.ContainsKey("word/vbaProject.bin");
				loadDocx(zip);
			}
			else if (zip != null && zip.TryGetValue("mimetype", out var mimeType) &&
					Encoding.ASCII.GetString(mimeType) == "application/vnd.oasis.opendocument.text")
			{
				OriginalLoadFormat = LoadFormat.Odt;
				XNamespace t = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
				Sections[0].paragraphs.AddRange(XDocument.Load(new MemoryStream(zip["content.xml"])).Descendants()
						.Where(e => e.Name == t + "p" || e.Name == t + "h").Select(e => e.Value));
				addImages(zip, "Pictures/");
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

		// The main text, through the piece table of the CLX.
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
			// A field is 0x13 code 0x14 result 0x15: the innermost first, each gives way to its result.
			var main = text.ToString();
			for (var last = ""; last != main;)
			{
				last = main;
				main = Regex.Replace(main, @"\x13[^\x13\x14\x15]*(?:\x14([^\x13\x15]*))?\x15", "$1");
			}
			addText(Regex.Replace(main, @"[\x00-\x08\x0A-\x0C\x0E-\x1F]", ""));
		}

		void addText(string text)
		{
			foreach (var paragraph in text.TrimEnd('\r').Split('\r'))
			{
				add(paragraph);
			}
		}

		void loadDocx(Dictionary<string, byte[]> zip)
		{
			var body = XDocument.Load(new MemoryStream(zip["word/document.xml"])).Root.Element(W + "body");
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
			addImages(zip, "word/media/");
		}

		void addImages(Dictionary<string, byte[]> zip, string folder)
		{
			_images.AddRange(zip.Where(e => e.Key.StartsWith(folder)).Select(e => (Path.GetFileName(e.Key), e.Value)));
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

		// Skips the groups without body text, and the fallback character after \uN.
		void loadRtf(string rtf)
		{
			var page = Sections[0].PageSetup;
			var groups = new Stack<bool>();
			bool skip = false, fallback = false;
			var text = new StringBuilder();
			foreach (Match m in _rtfToken.Matches(rtf))
			{
				string word = m.Groups[1].Value, symbol = m.Groups[4].Value, c = m.Groups[5].Value;
				var n = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
				if (c == "{")
				{
					groups.Push(skip);
				}
				skip = c == "}" ? groups.Count > 0 && groups.Pop() : skip || symbol == "*" || Regex.IsMatch(word, "^(fonttbl|colortbl|stylesheet|info|pict)$");
				page.PageWidth = word == "paperw" || word == "pgwsxn" ? n / 20.0 : page.PageWidth;
				page.PageHeight = word == "paperh" || word == "pghsxn" ? n / 20.0 : page.PageHeight;
				page.Orientation = word == "landscape" || word == "lndscpsxn" ? Orientation.Landscape : page.Orientation;
				var s = m.Groups[3].Success ? Shared.cp1252.GetString(new[] { Convert.ToByte(m.Groups[3].Value, 16) }) :
						word == "par" || word == "line" ? "\r" : word == "tab" ? "\t" : word == "u" ? ((char)n).ToString() : symbol == "~" ? "\u00A0" :
						symbol.Length == 1 && "\\{}".Contains(symbol) ? symbol : c.Length == 1 && !"{}\r\n".Contains(c) ? c : null;
				if (s != null && !skip && !fallback)
				{
					text.Append(s);
				}
				fallback = word == "u" || fallback && s == null;
			}
			addText(text.ToString());
		}

		// findImage gives a src's file name and bytes, or nulls.
		void loadHtml(string html, Func<string, (string name, byte[] data)> findImage)
		{
			var page = new HtmlDocument();
			page.LoadHtml(html);
			// Block elements and br mark paragraph ends with \0.
			var text = new StringBuilder();
			void walk(HtmlNode node)
			{
				foreach (var n in node.ChildNodes)
				{
					if (n.NodeType == HtmlNodeType.Text)
					{
						text.Append(HtmlEntity.DeEntitize(n.InnerText));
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
						var end = Regex.IsMatch(n.Name, "^(p|div|br|h[1-6]|li|t[rdh]|pre|blockquote|d[dt])$") ? "\0" : "";
						text.Append(end);
						walk(n);
						text.Append(end);
					}
				}
			}
			walk(page.DocumentNode);
			Sections[0].paragraphs.AddRange(text.ToString().Split('\0').Select(p => Regex.Replace(p, @"\s+", " ").Trim()).Where(p => p.Length > 0));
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
					body.Append("{\\rtf1\\ansi\n");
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
			Shared.writeText(stream, body.ToString());
		}

		void saveDocx(Stream stream)
		{
			var body = new StringBuilder($"<w:document xmlns:w=\"{W}\"><w:body>");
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
			Shared.writePackage(stream, "word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml",
					body.Append("</w:body></w:document>").ToString(), new List<(string, string, string, object)>());
		}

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
					var args = new ImageSavingArgs { ImageFileName = name };
					saveOptions.ImageSavingCallback?.ImageSaving(args);
					if (args.ImageStream == null)
					{
						Directory.CreateDirectory(saveOptions.ImagesFolder);
					}
					using (var s = args.ImageStream ?? File.Create(Path.Combine(saveOptions.ImagesFolder, name)))
					{
						s.Write(data);
					}
					src = saveOptions.ImagesFolder + "/" + name;
				}
				html.Append($"<img src=\"{WebUtility.HtmlEncode(src)}\">\n");
			}
			html.Append("</body></html>\n");
			if (!mhtml)
			{
				Shared.writeText(stream, html.ToString());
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
		public string BaseUri { get; set; }
		public LanguagePreferences LanguagePreferences { get; } = new LanguagePreferences();
	}
}

namespace Aspose.Words.Saving
{
	public class ImageSavingArgs
	{
		public string ImageFileName { get; internal set; }
		// Closed after the image is written.
		public Stream ImageStream { get; set; }
	}

	public interface IImageSavingCallback
	{
		void ImageSaving(ImageSavingArgs args);
	}

	public class HtmlSaveOptions
	{
		internal readonly SaveFormat saveFormat;

		public HtmlSaveOptions(SaveFormat saveFormat = SaveFormat.Html)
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
	// Kept, but the stand-in's PDF draws all text in one standard font: they change no output.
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
		public void AddSubstitutes(string originalFontName, string[] substituteFontNames)
		{
		}
	}
}
