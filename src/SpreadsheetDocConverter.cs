/*
 * Handles XLS, XLSX, ODS and XLSB input with Aspose.Cells. Font substitutes are registered once,
 * in the process-wide FontConfigs, when the singleton is first created. Each conversion then loads
 * the workbook and rejects signed binary files unless told to ignore signatures. It strips macros
 * unless saving XLSM, selects one sheet and auto-fits its rows, then saves in the requested
 * format.
 */
#define CO_USE_ASPOSE_LICENSE

using System.IO;
using System.Collections.Generic;
using Aspose.Cells;

namespace AsposeBindings
{
	static class SpreadsheetDocConverter
	{
		public static DocConverterInfo getDocConverterInfo()
		{
			return new DocConverterInfo(getSourceFileFormatsList(), Singleton<Impl>.getInstance);
		}

		static IEnumerable<InputFileFormat> getSourceFileFormatsList()
		{
			return new InputFileFormat[] {
				InputFileFormat.XLS, InputFileFormat.XLSX, InputFileFormat.ODS, InputFileFormat.XLSB
			};
		}

		class Impl : DocConverterImpl
		{
			protected override void applyLicenseStreamImpl(Stream licenseStream)
			{
				new License().SetLicense(licenseStream);
			}

			protected override void initConverter()
			{
				// FontConfigs is static, so these settings affect every workbook loaded afterwards
				// in the process.
				FontConfigs.PreferSystemFontSubstitutes = true;
				enumerateFontSubstData(delegate (FontSubstData fontSubstData)
				{
					FontConfigs.SetFontSubstitutes(
							fontSubstData.sourceFont, new string[] { fontSubstData.destFont });
				});
			}

			public override void convertStream(
				Stream inputStream,
				Stream outputStream,
				OutputFileFormat outputFileFormat,
				SupplementaryArgs supplementaryArgs,
				Stream licenseStream
				)
			{
				applyLicenseStream(licenseStream);
				var book = new Workbook(inputStream);
				// The signature check covers only the binary formats, XLS (Excel97To2003) and
				// XLSB. Signed XLSX or ODS input passes.
				if (book.FileFormat == FileFormatType.Excel97To2003 ||
						book.FileFormat == FileFormatType.Xlsb)
				{
					if (!supplementaryArgs.ignoreSignaturesInBinaryDocuments &&	book.IsDigitallySigned)
					{
						Utils.raiseDigitalSignatureInBinaryDocumentError();
					}
				}
				// XLSM is the only output that keeps macros. Every other output has them removed
				// before saving.
				if (outputFileFormat != OutputFileFormat.XLSM && book.HasMacro)
				{
					book.RemoveMacro();
				}
				// savingSheetNumber is a worksheet index and must exist in the workbook. That
				// sheet becomes the active sheet and has its rows auto-fitted before saving.
				book.Worksheets.ActiveSheetIndex = supplementaryArgs.savingSheetNumber;
				book.Worksheets[supplementaryArgs.savingSheetNumber].AutoFitRows(true);

				switch (outputFileFormat)
				{
					case OutputFileFormat.XLSX:
						{
							book.Save(outputStream, SaveFormat.Xlsx);
							break;
						}
					case OutputFileFormat.DSV:
						{
							// Produces semicolon-separated text. Convert.ToChar of a one-character
							// string returns that character.
							var opt = new TxtSaveOptions { Separator = System.Convert.ToChar(";") };
							book.Save(outputStream, opt);
							break;
						}
					case OutputFileFormat.PDF:
						{
							book.Save(outputStream, SaveFormat.Pdf);
							break;
						}
					case OutputFileFormat.PDFA1:
						{
							var opt = new PdfSaveOptions { Compliance = Aspose.Cells.Rendering.PdfCompliance.PdfA1b };
							book.Save(outputStream, opt);
							break;
						}
					case OutputFileFormat.XLSM:
						{
							book.Save(outputStream, SaveFormat.Xlsm);
							break;
						}
					case OutputFileFormat.XLSB:
						{
							book.Save(outputStream, SaveFormat.Xlsb);
							break;
						}
					// Auto, DOCX, RTF, TXT, HTML, MHTML and PPTX are not handled for spreadsheets
					// and end here.
					default:
						{
							Utils.raiseUnexpectedCodeBranchError();
							break;
						}
				}
			}
		}
	}
}
