/*
 * Tests the conversion bindings end to end by building small inputs in memory, running them
 * through AsposeBindings.convertStream with the host's integer format codes, and checking the
 * output as text, as zip entries or as the error code raised. The inputs are zip packages written
 * on the fly, a compound-file Word document and an XLSX made by converting an ODS. The helpers
 * share no state; each call uses fresh streams. StreamAdapter's native reads and writes and
 * PresentationView's rendering into a caller's pinned buffer are tested directly.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using AsposeBindings;
using OpenMcdf;
using Xunit;

public class BindingsTests
{
	// The host's numbers, in the order of src/InputFileFormat.cs and src/OutputFileFormat.cs.
	const int inDoc = 0, inDocx = 1, inHtml = 2, inOds = 4, inPptx = 7, inXlsx = 10, inXlsb = 11;
	const int outDocx = 1, outDsv = 2, outHtml = 3, outMhtml = 4, outPdf = 5, outPptx = 7, outTxt = 9, outXlsx = 10, outXlsm = 11, outXlsb = 12;

	/// <summary>
	/// Each call gets a new output stream; a null args is replaced by an empty SupplementaryArgs,
	/// while a null licence is passed on as null.
	/// </summary>
	static byte[] convert(byte[] input, int from, int to, SupplementaryArgs args = null, Stream licence = null)
	{
		var output = new MemoryStream();
		AsposeBindings.AsposeBindings.convertStream(new MemoryStream(input), output, from, to, args ?? new SupplementaryArgs(), licence);
		return output.ToArray();
	}

	static string text(byte[] data)
	{
		return Encoding.UTF8.GetString(data);
	}

	/// <summary>
	/// Assert.Throws fails unless exactly AsposeException is thrown, so a subclass or any other
	/// exception fails the test.
	/// </summary>
	static int errorCode(Action action)
	{
		return Assert.Throws<AsposeException>(action).ErrorCode;
	}

	/// <summary>
	/// Update mode reads the start bytes as an existing archive, so a converted package gets extra
	/// entries added; empty start bytes give a new archive. leaveOpen keeps m usable after disposal
	/// writes the central directory. The arguments alternate name, text.
	/// </summary>
	static byte[] zip(byte[] start, params string[] namesAndTexts)
	{
		var m = new MemoryStream();
		m.Write(start);
		using (var z = new ZipArchive(m, ZipArchiveMode.Update, true))
		{
			for (var i = 0; i < namesAndTexts.Length; i += 2)
			{
				using (var w = new StreamWriter(z.CreateEntry(namesAndTexts[i]).Open()))
				{
					w.Write(namesAndTexts[i + 1]);
				}
			}
		}
		return m.ToArray();
	}

	static string entry(byte[] data, string name)
	{
		var e = new ZipArchive(new MemoryStream(data)).GetEntry(name);
		// A missing entry gives null, which lets tests assert that a part was removed.
		return e == null ? null : new StreamReader(e.Open()).ReadToEnd();
	}

	[Fact]
	public unsafe void streamAdapterWritesAndReadsNativeBuffersAtAnOffset()
	{
		var stream = new StreamAdapter();
		var buffer = new byte[] { 9, 1, 2, 3, 4 };
		fixed (byte* p = buffer)
		{
			// Four bytes taken from offset 1 are written, so the stream holds 1,2,3,4. Seek origin
			// 2 counts from the end (4-2=2), origin 1 from the current position (2+1=3) and origin
			// 0 from the start.
			stream.WriteEx((IntPtr)p, 1, 4);
			Assert.Equal(4, stream.GetSize());
			Assert.Equal(2, stream.Seek(-2, 2));
			Assert.Equal(3, stream.Seek(1, 1));
			Assert.Equal(0, stream.Seek(0, 0));
			// Three bytes are read into the buffer starting at index 2, overwriting 2,3,4 with
			// 1,2,3.
			stream.ReadEx((IntPtr)p, 2, 3);
		}
		Assert.Equal(new byte[] { 9, 1, 1, 2, 3 }, buffer);
	}

	[Fact]
	public void formatsThatNoConverterTakesRaiseTheirCodes()
	{
		// Code 12 is not among the input formats, so conversion fails with code 1; HTML has no
		// XLSX output and fails with code 2.
		var e = Assert.Throws<AsposeException>(() => convert(new byte[0], 12, outPdf));
		Assert.Equal(1, e.ErrorCode);
		Assert.Equal("12 format is unsupported", e.Message);
		Assert.Equal(2, errorCode(() => convert(Encoding.UTF8.GetBytes("<p>a</p>"), inHtml, outXlsx)));
	}

	[Fact]
	public void givenLicenceIsAppliedAndRefused()
	{
		// A one-byte licence stream is refused with InvalidOperationException rather than an
		// AsposeException.
		Assert.Throws<InvalidOperationException>(() => convert(Encoding.UTF8.GetBytes("<p>a</p>"), inHtml, outTxt, null, new MemoryStream(new byte[] { 1 })));
	}

	[Fact]
	public void docxLosesMacrosAndGetsOrientationFixed()
	{
		// The section inside the first paragraph stays portrait, but the body's final section is
		// marked landscape with width below height, so the output swaps them to 15840 by 12240.
		const string pgSz = "<w:sectPr><w:pgSz w:w=\"12240\" w:h=\"15840\"";
		var docx = zip(new byte[0], "word/vbaProject.bin", "", "word/document.xml",
				"<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
				$"<w:p><w:pPr>{pgSz}/></w:sectPr></w:pPr><w:r><w:t>One</w:t></w:r></w:p><w:p><w:r><w:t>Two</w:t></w:r></w:p>" +
				$"{pgSz} w:orient=\"landscape\"/></w:sectPr></w:body></w:document>");
		var output = convert(docx, inDocx, outDocx);
		Assert.Null(entry(output, "word/vbaProject.bin"));
		Assert.Contains("w:w=\"12240\" w:h=\"15840\"/>", entry(output, "word/document.xml"));
		Assert.Contains("w:w=\"15840\" w:h=\"12240\" w:orient=\"landscape\"", entry(output, "word/document.xml"));
		// Text export joins paragraphs with CRLF.
		Assert.Equal("One\r\nTwo", text(convert(docx, inDocx, outTxt)));
	}

	[Fact]
	public void htmlImagesGoToTheImagesFolderAndMhtmlHasCrlf()
	{
		var folder = Directory.CreateTempSubdirectory().FullName;
		File.WriteAllBytes(Path.Combine(folder, "pic.png"), new byte[] { 1, 2, 3 });
		var html = Encoding.UTF8.GetBytes("<p>Hi</p><img src=\"pic.png\">");
		// With a base folder, pic.png is copied into its images subfolder and the src is rewritten
		// to point there.
		Assert.Contains("<img src=\"images/pic.png\">", text(convert(html, inHtml, outHtml, new SupplementaryArgs { baseFolder = folder, savingImageFolder = "images" })));
		Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(folder, "images", "pic.png")));
		// Without a base folder, a rooted images folder is taken as it is.
		convert(Encoding.UTF8.GetBytes($"<img src=\"{folder}/pic.png\">"), inHtml, outHtml, new SupplementaryArgs { savingImageFolder = folder + "/rooted" });
		Assert.True(File.Exists(folder + "/rooted/pic.png"));
		var mhtml = text(convert(html, inHtml, outMhtml, new SupplementaryArgs { baseFolder = folder }));
		// Every line feed in the MHTML must be preceded by a carriage return.
		Assert.DoesNotMatch("[^\r]\n", mhtml);
	}

	[Fact]
	public void signedBinaryDocumentsAreRefusedUnlessSignaturesAreIgnored()
	{
		// 8-bit text at 0x200 of WordDocument; a CLX of one piece at 0 in 1Table (flag 0x0200).
		var wordDocument = new byte[0x220];
		var body = Encoding.ASCII.GetBytes("Hi \x13PAGE\x00141\x15\r");
		body.CopyTo(wordDocument, 0x200);
		wordDocument[0x0B] = 2;
		wordDocument[0x4C] = (byte)body.Length;
		var table = new byte[] { 2, 16, 0, 0, 0, 0, 0, 0, 0, (byte)body.Length, 0, 0, 0, 0, 0, 0, 4, 0, 0x40, 0, 0 };
		var doc = new MemoryStream();
		using (var root = RootStorage.Create(doc, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen))
		{
			using (var s = root.CreateStream("WordDocument"))
			{
				s.Write(wordDocument);
			}
			using (var s = root.CreateStream("1Table"))
			{
				s.Write(table);
			}
			// The _signatures storage is enough to make the document count as signed.
			root.CreateStorage("_signatures");
		}
		var ignore = new SupplementaryArgs { ignoreSignaturesInBinaryDocuments = true };
		Assert.Equal(0, errorCode(() => convert(doc.ToArray(), inDoc, outTxt)));
		// Only the field's result survives in the text; the field code is dropped.
		Assert.Equal("Hi 1", text(convert(doc.ToArray(), inDoc, outTxt, ignore)));
		var xlsx = twoSheetXlsx();
		// The signature entry is added to the XLSB package after conversion, and it is refused
		// with code 0 unless signatures are ignored. The same entry in an XLSX converts without
		// the flag.
		var xlsb = zip(convert(xlsx, inXlsx, outXlsb), "_xmlsignatures/sig1.xml", "");
		Assert.Equal(0, errorCode(() => convert(xlsb, inXlsb, outXlsx)));
		convert(xlsb, inXlsb, outXlsx, ignore);
		convert(zip(xlsx, "_xmlsignatures/sig1.xml", ""), inXlsx, outXlsx);
	}

	// Sheet B: 1.5, two empty cells, x twice, then empty cells and rows that drop out.
	static byte[] twoSheetXlsx()
	{
		const string cell = "<table:table-cell table:number-columns-repeated=", ns = "\"urn:oasis:names:tc:opendocument:xmlns:";
		var ods = zip(new byte[0], "mimetype", "application/vnd.oasis.opendocument.spreadsheet", "content.xml",
				$"<office:document-content xmlns:office={ns}office:1.0\" xmlns:table={ns}table:1.0\" xmlns:text={ns}text:1.0\">" +
				"<table:table table:name=\"A\"/><table:table table:name=\"B\"><table:table-row><table:table-cell office:value=\"1.5\"/>" +
				$"{cell}\"2\"/>{cell}\"2\"><text:p>x</text:p></table:table-cell>{cell}\"99\"/></table:table-row>" +
				"<table:table-row table:number-rows-repeated=\"99\"/></table:table></office:document-content>");
		// The XLSX comes from the ODS converter, so these tests also depend on the ODS reader.
		return convert(ods, inOds, outXlsx);
	}

	[Fact]
	public void spreadsheetSheetNumberPicksTheDsvSheetAndMacrosStayOnlyInXlsm()
	{
		var xlsx = zip(twoSheetXlsx(), "xl/vbaProject.bin", "");
		var sheet1 = new SupplementaryArgs { savingSheetNumber = 1 };
		// Sheet number 1 selects B, the second sheet: 1.5, two empty cells and x twice give five
		// fields, and the trailing empty cells and rows are not written. The same line must come
		// out after a round trip through XLSB.
		Assert.Equal("1.5;;;x;x\r\n", text(convert(xlsx, inXlsx, outDsv, sheet1)));
		Assert.Equal("1.5;;;x;x\r\n", text(convert(convert(xlsx, inXlsx, outXlsb), inXlsb, outDsv, sheet1)));
		Assert.NotNull(entry(convert(xlsx, inXlsx, outXlsm), "xl/vbaProject.bin"));
		Assert.Null(entry(convert(xlsx, inXlsx, outXlsx), "xl/vbaProject.bin"));
	}

	static byte[] twoSlidePptx()
	{
		// 9144000 by 6858000 EMU at 12700 EMU per point is the 720 by 540 expected from the slide
		// info.
		const string slide = "<a:p xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:t>Slide text</a:t></a:p>";
		return zip(new byte[0], "ppt/slides/slide1.xml", slide, "ppt/slides/slide2.xml", slide, "ppt/presentation.xml",
				"<p:presentation xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"><p:sldSz cx=\"9144000\" cy=\"6858000\"/></p:presentation>");
	}

	[Fact]
	public void presentationConvertsToPdfAndPptx()
	{
		// The PDF page tree must report two pages.
		Assert.Contains("/Count 2", text(convert(twoSlidePptx(), inPptx, outPdf)));
		var view = new PresentationView(new MemoryStream(convert(twoSlidePptx(), inPptx, outPptx)), null);
		Assert.Equal(2, view.getSlidesCount());
		Assert.Equal(720, view.getSlideInfo().width);
		Assert.Equal(540, view.getSlideInfo().height);
	}

	[Fact]
	public unsafe void presentationViewRendersIntoTheCallersBuffer()
	{
		var view = new PresentationView(new MemoryStream(twoSlidePptx()), null);
		// 101 pixels at four bytes each gives 404 bytes per row, for 50 rows.
		var buffer = new byte[404 * 50];
		fixed (byte* p = buffer)
		{
			var pointer = (IntPtr)p;
			// A buffer one byte short raises code 4 and leaves it unwritten; slide index 2 of two
			// slides raises code 3.
			Assert.Equal(4, errorCode(() => view.renderSlideWithSizeEx(0, pointer, buffer.Length - 1, 101, 50)));
			Assert.All(buffer, b => Assert.Equal(0, b));
			Assert.Equal(3, errorCode(() => view.renderSlideWithSizeEx(2, pointer, buffer.Length, 101, 50)));
			view.renderSlideWithSizeEx(0, pointer, buffer.Length, 101, 50);
		}
		// The fourth byte of every pixel is 255, and some byte below 128 shows that dark content
		// was drawn.
		Assert.All(Enumerable.Range(0, 101 * 50), i => Assert.Equal(255, buffer[4 * i + 3]));
		Assert.Contains(buffer, b => b < 128);
	}
}
