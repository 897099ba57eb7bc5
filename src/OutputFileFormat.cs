/*
 * Lists the output formats. They arrive as ints by declaration order, so Auto is 0 and XLSB is 12.
 * No converter here handles Auto.
 */
namespace AsposeBindings
{
	internal enum OutputFileFormat
	{
		Auto,
		DOCX,
		DSV,
		HTML,
		MHTML,
		PDF,
		PDFA1,
		PPTX,
		RTF,
		TXT,
		XLSX,
		XLSM,
		XLSB
	}
}
