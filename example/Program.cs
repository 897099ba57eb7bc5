// The native host's part: streams, format numbers and native buffers, as the host passes them.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using AsposeBindings;

static class Program
{
	// The host's own numbering, in the order of src/InputFileFormat.cs and src/OutputFileFormat.cs.
	static readonly string[] _inputFormats = { "DOC", "DOCX", "HTML", "MHTML", "ODS", "ODT", "PPT", "PPTX", "RTF", "XLS", "XLSX", "XLSB" };
	static readonly string[] _outputFormats = { "Auto", "DOCX", "DSV", "HTML", "MHTML", "PDF", "PDFA1", "PPTX", "RTF", "TXT", "XLSX", "XLSM", "XLSB" };

	static int Main(string[] args)
	{
		try
		{
			if (args[0] == "convert")
			{
				convert(args);
			}
			else
			{
				slides(args);
			}
			return 0;
		}
		catch (AsposeException e)
		{
			Console.Error.WriteLine($"AsposeException {e.ErrorCode}: {e.Message}");
			return 1;
		}
	}

	// Through a native buffer into a StreamAdapter, as the host does.
	static StreamAdapter load(string path)
	{
		var bytes = File.ReadAllBytes(path);
		var buffer = Marshal.AllocHGlobal(bytes.Length);
		var stream = new StreamAdapter();
		Marshal.Copy(bytes, 0, buffer, bytes.Length);
		stream.WriteEx(buffer, 0, bytes.Length);
		Marshal.FreeHGlobal(buffer);
		stream.Seek(0, 0);
		return stream;
	}

	static void convert(string[] args)
	{
		var output = new StreamAdapter();
		var supplementaryArgs = new SupplementaryArgs
		{
			baseFolder = Path.GetDirectoryName(Path.GetFullPath(args[1])),
			savingSheetNumber = args.Length > 5 ? int.Parse(args[5]) : 0,
			savingImageFolder = args.Length > 6 ? args[6] : null
		};
		AsposeBindings.AsposeBindings.convertStream(load(args[1]), output,
				Array.IndexOf(_inputFormats, args[2].ToUpperInvariant()), Array.IndexOf(_outputFormats, args[4].ToUpperInvariant()),
				supplementaryArgs, null);
		var size = output.GetSize();
		var buffer = Marshal.AllocHGlobal(size);
		var bytes = new byte[size];
		output.ReadEx(buffer, 0, size);
		Marshal.Copy(buffer, bytes, 0, size);
		Marshal.FreeHGlobal(buffer);
		File.WriteAllBytes(args[3], bytes);
	}

	static void slides(string[] args)
	{
		var view = new PresentationView(load(args[1]), null);
		var info = view.getSlideInfo();
		Console.WriteLine($"slides: {view.getSlidesCount()}, size: {info.width} x {info.height}");
		int index = int.Parse(args[3]), width = int.Parse(args[4]), height = int.Parse(args[5]);
		var buffer = Marshal.AllocHGlobal(width * 4 * height);
		view.renderSlideWithSizeEx(index, buffer, width * 4 * height, width, height);
		new Bitmap(width, height, width * 4, PixelFormat.Format32bppArgb, buffer).Save(args[2], ImageFormat.Png);
		Marshal.FreeHGlobal(buffer);
	}
}
