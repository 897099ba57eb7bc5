/*
 * Routes a conversion request to one of three converter families (word-processing, spreadsheet,
 * presentation), chosen by input format. A static table is built once and maps each
 * InputFileFormat to that family's singleton getter. convertStream casts the loosely typed
 * arguments, looks up the converter, runs it and rewinds the output stream. The caller's integers
 * become enums by declaration order, so the caller's numbering must match InputFileFormat and
 * OutputFileFormat.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AsposeBindings
{
	public class SupplementaryArgs
	{
		public string baseFolder;
		public int savingSheetNumber;
		public string savingImageFolder;
		public bool ignoreSignaturesInBinaryDocuments;
	}

	public static class AsposeBindings
	{
		/// <summary>
		/// Filled by createConverterGetters during static initialization. It holds getters rather
		/// than instances, so a family is constructed and initialized only when it is first
		/// requested.
		/// </summary>
		readonly static IDictionary<InputFileFormat, Func<DocConverter>> _converterGetters = createConverterGetters();

		public static void convertStream(
			object inputStream,
			object outputStream,
			int inputFileFormatAsInt,
			int outputFileFormatAsInt,
			object supplementaryArgs,
			object licenseStream)
		{
			// The casts throw InvalidCastException if an argument has the wrong type. For example,
			// inputFileFormatAsInt 7 is PPTX and outputFileFormatAsInt 5 is PDF. After the
			// conversion the output is set back to position 0 so the caller can read it from the
			// start.
			getConverter((InputFileFormat)inputFileFormatAsInt).convertStream(
				(Stream)inputStream,
				(Stream)outputStream,
				(OutputFileFormat)outputFileFormatAsInt,
				(SupplementaryArgs)supplementaryArgs,
				(Stream)licenseStream);
			((Stream)outputStream).Position = 0;
		}

		static DocConverter getConverter(InputFileFormat inputFileFormat)
		{
			Func<DocConverter> converterGetter;
			// An int outside the enum still casts without error, but it then fails this lookup and
			// is reported as UnsupportedFormat.
			if (_converterGetters.TryGetValue(inputFileFormat, out converterGetter))
			{
				return converterGetter();
			}
			else
			{
				Utils.raiseUnsupportedFormatError(inputFileFormat);
				// Unreachable, because the raise call above always throws.
				return null;
			}
		}

		static IDictionary<InputFileFormat, Func<DocConverter>> createConverterGetters()
		{
			var r = new Dictionary<InputFileFormat, Func<DocConverter>>();
			addConverter(r, TextDocConverter.getDocConverterInfo());
			addConverter(r, SpreadsheetDocConverter.getDocConverterInfo());
			addConverter(r, PresentationDocConverter.getDocConverterInfo());
			return r;
		}

		static void addConverter(
			IDictionary<InputFileFormat, Func<DocConverter>> converterGetters,
			DocConverterInfo docConverterInfo)
		{
			// Dictionary.Add throws on a repeated key, so no two families may list the same input
			// format. The current three lists do not overlap.
			Utils.enumerate(docConverterInfo.sourceFileFormatsList, delegate (InputFileFormat fileFormat)
			{
				converterGetters.Add(fileFormat, docConverterInfo.converterGetter);
			});
		}

	}
}
