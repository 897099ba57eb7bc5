// Stand-in for Aspose.Slides (not served here): slide size and text read, written and drawn in plain
// form, with the members that src/PresentationDocConverter.cs and src/PresentationView.cs call.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Aspose.Slides.Export;

namespace Aspose.Slides
{
	public enum FontSubstCondition { WhenInaccessible }

	// Refuses every licence.
	public class License
	{
		public void SetLicense(Stream stream)
		{
			throw new InvalidOperationException("The stand-in accepts no licence.");
		}
	}

	public class FontData
	{
	}

	public class FontDataFactory
	{
		public FontData CreateFontData(string fontName)
		{
			return new FontData();
		}
	}

	// Only counted: the stand-in draws all text in one standard font, so rules change no output.
	public class FontSubstRule
	{
		public FontSubstRule(FontData sourceFont, FontData destFont, FontSubstCondition condition)
		{
		}
	}

	public class FontsManager
	{
		public List<FontSubstRule> FontSubstRuleList { get; } = new List<FontSubstRule>();

		public void ReplaceFont(FontSubstRule fontSubstRule)
		{
			FontSubstRuleList.Add(fontSubstRule);
		}
	}

	public class SlideSize
	{
		public SizeF Size { get; internal set; } = new SizeF(720, 540);
	}

	public class Slide
	{
		readonly SlideSize _slideSize;
		internal readonly List<string> paragraphs = new List<string>();

		internal Slide(SlideSize slideSize)
		{
			_slideSize = slideSize;
		}

		public Bitmap GetThumbnail(Size imageSize)
		{
			var slide = _slideSize.Size;
			float scaleX = imageSize.Width / slide.Width, scaleY = imageSize.Height / slide.Height;
			var bitmap = new Bitmap(imageSize.Width, imageSize.Height, PixelFormat.Format32bppArgb);
			using (var graphics = Graphics.FromImage(bitmap))
			using (var font = new Font(FontFamily.GenericSansSerif, 24 * scaleY, GraphicsUnit.Pixel))
			{
				graphics.Clear(Color.White);
				var y = 36 * scaleY;
				foreach (var paragraph in paragraphs)
				{
					var box = new RectangleF(36 * scaleX, y, (slide.Width - 72) * scaleX, imageSize.Height - y);
					graphics.DrawString(paragraph, font, Brushes.Black, box);
					y += graphics.MeasureString(paragraph, font, box.Size).Height;
				}
			}
			return bitmap;
		}
	}

	public interface IPresentation : IDisposable
	{
		List<Slide> Slides { get; }
		SlideSize SlideSize { get; }
		FontsManager FontsManager { get; }
		void Save(Stream stream, SaveFormat saveFormat);
		void Save(Stream stream, SaveFormat saveFormat, PdfOptions options);
	}

	public class PresentationFactory
	{
		public IPresentation ReadPresentation(Stream stream)
		{
			return new Presentation(Shared.readAll(stream));
		}
	}

	class Presentation : IPresentation
	{
		static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
		static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";

		public List<Slide> Slides { get; } = new List<Slide>();
		public SlideSize SlideSize { get; } = new SlideSize();
		public FontsManager FontsManager { get; } = new FontsManager();

		// The format comes from the bytes.
		public Presentation(byte[] data)
		{
			var zip = Shared.readZip(data);
			var ole = Shared.readOle(data);
			if (zip != null && zip.TryGetValue("ppt/presentation.xml", out var presentation))
			{
				var size = XDocument.Load(new MemoryStream(presentation)).Descendants(P + "sldSz").First();
				SlideSize.Size = new SizeF((int)size.Attribute("cx") / 12700f, (int)size.Attribute("cy") / 12700f);
				var slideName = new Regex(@"^ppt/slides/slide(\d+)\.xml$");
				foreach (var part in zip.Where(e => slideName.IsMatch(e.Key)).OrderBy(e => int.Parse(slideName.Match(e.Key).Groups[1].Value)))
				{
					var slide = new Slide(SlideSize);
					slide.paragraphs.AddRange(XDocument.Load(new MemoryStream(part.Value)).Descendants(A + "p")
							.Select(p => string.Concat(p.Descendants(A + "t").Select(t => t.Value))));
					Slides.Add(slide);
				}
			}
			else if (ole != null && ole.TryGetValue("PowerPoint Document", out var document))
			{
				readRecords(document, 0, document.Length, null);
			}
			else
			{
				throw new NotSupportedException("Not a presentation.");
			}
		}

		// Version (0xF: a container) and instance, type, length; text counts only in a Slide.
		void readRecords(byte[] d, int start, int end, Slide slide)
		{
			for (var pos = start; pos + 8 <= end;)
			{
				int type = BitConverter.ToUInt16(d, pos + 2), length = BitConverter.ToInt32(d, pos + 4), body = pos + 8;
				if (type == 0x03E9)
				{
					SlideSize.Size = new SizeF(BitConverter.ToInt32(d, body) / 8f, BitConverter.ToInt32(d, body + 4) / 8f);
				}
				else if (type == 0x03EE)
				{
					Slides.Add(new Slide(SlideSize));
					readRecords(d, body, body + length, Slides[Slides.Count - 1]);
				}
				else if ((d[pos] & 0xF) == 0xF)
				{
					readRecords(d, body, body + length, slide);
				}
				else if (slide != null && (type == 0x0FA0 || type == 0x0FA8))
				{
					slide.paragraphs.AddRange((type == 0x0FA0 ? Encoding.Unicode : Shared.cp1252).GetString(d, body, length).Split('\r', '\v'));
				}
				pos = body + length;
			}
		}

		// Holds no native resources.
		public void Dispose()
		{
		}

		public void Save(Stream stream, SaveFormat saveFormat)
		{
			Save(stream, saveFormat, new PdfOptions());
		}

		public void Save(Stream stream, SaveFormat saveFormat, PdfOptions options)
		{
			if (saveFormat == SaveFormat.Pdf)
			{
				Shared.writePdf(stream, Slides.Select(s => (SlideSize.Size.Width, SlideSize.Size.Height, (IEnumerable<string>)s.paragraphs)),
						options.Compliance == PdfCompliance.PdfA1b);
				return;
			}
			var parts = new List<(string, string, string, object)>();
			var ids = new StringBuilder();
			for (var i = 0; i < Slides.Count; ++i)
			{
				ids.Append($"<p:sldId id=\"{256 + i}\" r:id=\"rId{i + 1}\"/>");
				parts.Add(($"ppt/slides/slide{i + 1}.xml", "application/vnd.openxmlformats-officedocument.presentationml.slide+xml", "slide",
						$"<p:sld xmlns:a=\"{A}\" xmlns:p=\"{P}\"><p:cSld><p:spTree><p:sp><p:txBody><a:bodyPr/>" +
						string.Concat(Slides[i].paragraphs.Select(p => $"<a:p><a:r><a:t>{Shared.xmlEscape(p)}</a:t></a:r></a:p>")) +
						"</p:txBody></p:sp></p:spTree></p:cSld></p:sld>"));
			}
			Shared.writePackage(stream, "ppt/presentation.xml", "application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml",
					$"<p:presentation xmlns:p=\"{P}\" xmlns:r=\"{Shared.relationshipsNs}\"><p:sldIdLst>{ids}</p:sldIdLst>" +
					$"<p:sldSz cx=\"{(int)(SlideSize.Size.Width * 12700)}\" cy=\"{(int)(SlideSize.Size.Height * 12700)}\"/></p:presentation>", parts);
		}
	}
}

namespace Aspose.Slides.Export
{
	public enum SaveFormat { Pptx, Pdf }

	// 0 is no compliance.
	public enum PdfCompliance { PdfA1b = 1 }

	public class PdfOptions
	{
		public PdfCompliance Compliance { get; set; }
	}
}
