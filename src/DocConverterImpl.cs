#define CO_USE_ASPOSE_LICENSE

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;

namespace AsposeBindings
{
	internal abstract class DocConverterImpl : DocConverter, Initable
	{
		#if CO_USE_ASPOSE_LICENSE
		const string licenseResourceName = "Aspose.Total.lic";
		#endif // CO_USE_ASPOSE_LICENSE

		public abstract void convertStream(
			Stream inputStream,
			Stream outputStream,
			OutputFileFormat outputFileFormat,
			SupplementaryArgs supplementaryArgs,
			Stream licenseStream
			);

		public void init()
		{
			initConverter();
		}

		#if CO_USE_ASPOSE_LICENSE
		abstract protected void applyLicenseStreamImpl(Stream licenseStream);

		[Conditional("CO_USE_ASPOSE_LICENSE")]
		public void applyLicenseStream(Stream licenseStream)
		{
			if (licenseStream != null && licenseStream.Length > 0)
			{
				applyLicenseStreamImpl(licenseStream);
			}
		}
		#endif // CO_USE_ASPOSE_LICENSE

		readonly static IEnumerable<FontSubstData> _fontSubstList =
				new ReadOnlyCollection<FontSubstData>(new FontSubstData[]{
					new FontSubstData("Arial",         "XO Oriel"),
					new FontSubstData("Calibri",       "XO Caliburn"),
					new FontSubstData("Courier New",   "XO Courser"),
					new FontSubstData("Tahoma",        "XO Tahion"),
					new FontSubstData("Times New Roman","XO Thames"),
					new FontSubstData("Trebuchet MS",  "XO Trebizond"),
					new FontSubstData("Symbol",        "XO Symbol"),
					new FontSubstData("Verdana",       "XO Verona"),
					new FontSubstData("Wingdings",     "XO Windy"),
				});

		protected static void enumerateFontSubstData(Action<FontSubstData> action)
		{
			Utils.enumerate(_fontSubstList, action);
		}

		abstract protected void initConverter();

		protected class FontSubstData
		{
			public readonly string sourceFont;
			public readonly string destFont;
			public FontSubstData(string sourceFont, string destFont)
			{
				this.sourceFont = sourceFont;
				this.destFont = destFont;
			}
		}
	}
}
