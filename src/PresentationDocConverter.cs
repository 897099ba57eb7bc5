/*
 * Handles PPT and PPTX input with Aspose.Slides. One Impl singleton serves two roles: it is the
 * dispatcher's converter and, through getLoader, the loader that PresentationView uses. Unlike the
 * other families, font substitution is not set globally at init. It is added to each loaded
 * presentation, and only when the output is a PDF variant.
 */
#define CO_USE_ASPOSE_LICENSE

using System.Collections.Generic;
using System.IO;

using Aspose.Slides;
using Aspose.Slides.Export;

namespace AsposeBindings
{
	static class PresentationDocConverter
	{
		public static DocConverterInfo getDocConverterInfo()
		{
			return new DocConverterInfo(getSourceFileFormatsList(), Singleton<Impl>.getInstance);
		}

		static IEnumerable<InputFileFormat> getSourceFileFormatsList()
		{
			return new InputFileFormat[] { InputFileFormat.PPT, InputFileFormat.PPTX };
		}

		public static PresentationLoader getLoader(Stream licenseStream)
		{
			var impl = Singleton<Impl>.getInstance();
			// The license is applied before any loading. applyLicenseStream does nothing for a
			// null or zero-length stream.
			impl.applyLicenseStream(licenseStream);
			return impl;
		}

		class Impl : DocConverterImpl, PresentationLoader
		{
			protected override void applyLicenseStreamImpl(Stream licenseStream)
			{
				new License().SetLicense(licenseStream);
			}

			/// <summary>
			/// There is nothing global to configure, because load substitutes fonts per document.
			/// </summary>
			protected override void initConverter() { }

			public override void convertStream(
				Stream inputStream,
				Stream outputStream,
				OutputFileFormat outputFileFormat,
				SupplementaryArgs supplementaryArgs,
				Stream licenseStream
				)
			{
				applyLicenseStream(licenseStream);
				// The PPTX case loads without font substitution, while PDF and PDF/A-1b load with
				// it. Any other output raises UnexpectedCodeBranch.
				switch (outputFileFormat)
				{
					case OutputFileFormat.PPTX:
						{
							// The using declaration disposes the presentation when the case block
							// exits, after Save has written to outputStream.
							using var pres = load(inputStream, false);
							pres.Save(outputStream, SaveFormat.Pptx);
							return;
						}
					case OutputFileFormat.PDF:
						{
							using var pres = load(inputStream, true);
							pres.Save(outputStream, Aspose.Slides.Export.SaveFormat.Pdf);
							return;
						}
					case OutputFileFormat.PDFA1:
						{
							using var pres = load(inputStream, true);
							// The only difference from the PDF case is PdfA1b compliance.
							var opt = new PdfOptions { Compliance = PdfCompliance.PdfA1b };
							pres.Save(outputStream, Aspose.Slides.Export.SaveFormat.Pdf, opt);
							return;
						}
					default:
						{
							Utils.raiseUnexpectedCodeBranchError();
							return;
						}
				}
			}

			public IPresentation load(Stream inputStream, bool needsFontSubstitution)
			{
				var doc = new PresentationFactory().ReadPresentation(inputStream);
				if (needsFontSubstitution)
				{
					substituteFontsForPresentation(doc);
				}
				return doc;
			}

			static void substituteFontsForPresentation(IPresentation presentation)
			{
				// Requires that a freshly read presentation has no substitution rules, so the
				// rules added below are the only ones present.
				Utils.assert(isFontSubstListEmpty(presentation), "Unexpected not empty rule list");
				var isAFontSubstituted = false;
				var fontFactory = new FontDataFactory();
				enumerateFontSubstData(delegate (FontSubstData fontSubstData)
				{
					// A rule is added only for source fonts that are not installed, and
					// WhenInaccessible limits it to cases where the font cannot be reached.
					if (!Utils.isFontPresent(fontSubstData.sourceFont))
					{
						var sourceFontData = fontFactory.CreateFontData(fontSubstData.sourceFont);
						var destFontData = fontFactory.CreateFontData(fontSubstData.destFont);
						var fontSubstRule = new FontSubstRule(sourceFontData, destFontData, FontSubstCondition.WhenInaccessible);
						presentation.FontsManager.ReplaceFont(fontSubstRule);
						isAFontSubstituted = true;
					}
				});
				// Confirms that ReplaceFont recorded at least one rule. When every source font is
				// installed, no rule is added and no check is made.
				if (isAFontSubstituted)
				{
					Utils.assert(!isFontSubstListEmpty(presentation), "Unexpected empty rule list");
				}
			}

			static bool isFontSubstListEmpty(IPresentation presentation)
			{
				var substRuleList = presentation.FontsManager.FontSubstRuleList;
				// A null rule list counts as empty.
				return substRuleList == null || substRuleList.Count == 0;
			}
		}
	}
}
