/*
 * Lists the accepted input formats. They arrive as ints by declaration order, so DOC is 0 and XLSB
 * is 11.
 */
namespace AsposeBindings
{
	internal enum InputFileFormat
	{
		DOC,
		DOCX,
		HTML,
		MHTML,
		ODS,
		ODT,
		PPT,
		PPTX,
		RTF,
		XLS,
		XLSX,
		XLSB
	}
}
