/*
 * Handles DOC, RTF, DOCX, ODT, HTML and MHTML input with Aspose.Words. Font substitutes go into
 * the library's default FontSettings once, at singleton creation, so they apply to every document
 * loaded afterwards. Each conversion loads with options taken from SupplementaryArgs and rejects
 * signed DOC files unless told to ignore signatures. It then swaps page dimensions that contradict
 * the orientation, removes macros and saves. HTML output can write images to a folder through a
 * callback. MHTML output is rewritten to CRLF line endings when the platform uses a different
 * newline.
 */
#define CO_USE_ASPOSE_LICENSE

using System.IO;
using System.Collections.Generic;
using Aspose.Words;
using Aspose.Words.Loading;
using Aspose.Words.Saving;

namespace AsposeBindings
{
	static class TextDocConverter
	{
		public static DocConverterInfo getDocConverterInfo()
		{
			return new DocConverterInfo(getSourceFileFormatsList(), Singleton<Impl>.getInstance);
		}

		static IEnumerable<InputFileFormat> getSourceFileFormatsList()
		{
			return new InputFileFormat[] {
				InputFileFormat.DOC, InputFileFormat.RTF, InputFileFormat.DOCX,
				InputFileFormat.ODT, InputFileFormat.HTML, InputFileFormat.MHTML
			};
		}

		class Impl : DocConverterImpl
		{
			/// <summary>
			/// The line ending that MHTML output is rewritten to, compared against
			/// Environment.NewLine.
			/// </summary>
			const string CRLF = "\r\n";

			protected override void applyLicenseStreamImpl(Stream licenseStream)
			{
				new License().SetLicense(licenseStream);
			}

			protected override void initConverter()
			{
				var substitutionSettings = Aspose.Words.Fonts.FontSettings.DefaultInstance.SubstitutionSettings;
				// Turns on substitution based on font information stored in documents, in addition
				// to the table entries added below.
				substitutionSettings.FontInfoSubstitution.Enabled = true;
				enumerateFontSubstData(delegate (FontSubstData fontSubstData)
				{
					substitutionSettings.TableSubstitution.AddSubstitutes(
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
				var loadOptions = new LoadOptions();
				// baseFolder becomes the base for resolving relative references in the input. When
				// it is null, the library default is left in place.
				if (supplementaryArgs.baseFolder != null)
				{
					loadOptions.BaseUri = supplementaryArgs.baseFolder;
				}
				if (outputFileFormat == OutputFileFormat.TXT)
				{
					// Applies only to text output. EditingLanguage values are Windows LCIDs, so
					// the current culture's LCID casts to it directly.
					loadOptions.LanguagePreferences.DefaultEditingLanguage =
							(EditingLanguage)System.Globalization.CultureInfo.CurrentCulture.LCID;
				}
				var doc = new Document(inputStream, loadOptions);
				// Only documents loaded as binary DOC are checked. Signed DOCX, RTF or ODT input
				// passes.
				if (doc.OriginalLoadFormat == LoadFormat.Doc &&
						!supplementaryArgs.ignoreSignaturesInBinaryDocuments &&
						doc.DigitalSignatures.Count > 0)
				{
					Utils.raiseDigitalSignatureInBinaryDocumentError();
				}
				doc = fixDocumentOrientation(doc);
				// Macros are removed for every output, because none of the outputs handled here is
				// macro-enabled.
				if (doc.HasMacros)
				{
					doc.RemoveMacros();
				}
				switch (outputFileFormat)
				{
					case OutputFileFormat.TXT:
						{
							doc.Save(outputStream, SaveFormat.Text);
							break;
						}
					case OutputFileFormat.DOCX:
						{
							doc.Save(outputStream, SaveFormat.Docx);
							break;
						}
					case OutputFileFormat.RTF:
						{
							doc.Save(outputStream, SaveFormat.Rtf);
							break;
						}
					case OutputFileFormat.HTML:
						{
							var opt = new HtmlSaveOptions();
							opt.ExportPageSetup = true;
							// Without savingImageFolder, the library's default image handling
							// applies. With it, images go to that folder through ImageSavingCB,
							// and a null baseFolder becomes an empty string so Path.Combine never
							// receives null.
							if (supplementaryArgs.savingImageFolder != null)
							{
								opt.ImagesFolder = supplementaryArgs.savingImageFolder;
								opt.ImageSavingCallback = new ImageSavingCB(
										supplementaryArgs.baseFolder == null ? "" : supplementaryArgs.baseFolder,
										supplementaryArgs.savingImageFolder);
							}
							doc.Save(outputStream, opt);
							break;
						}
					case OutputFileFormat.MHTML:
						{
							var opt = new HtmlSaveOptions(SaveFormat.Mhtml);
							opt.ExportPageSetup = true;
							// On platforms whose newline is not CRLF, the document is saved to
							// memory first and the line endings are rewritten while copying. For
							// example, with a newline of \n, each \n becomes \r\n.
							if (System.Environment.NewLine != CRLF)
							{
								using (var s = new System.IO.MemoryStream())
								{
									doc.Save(s, opt);
									// Rewound so the reader starts at the first saved byte.
									s.Position = 0;
									convertToCRLF(s, outputStream);
								}
							}
							else
							{
								doc.Save(outputStream, opt);
							}
							break;
						}
					case OutputFileFormat.PDF:
						{
							doc.Save(outputStream, SaveFormat.Pdf);
							break;
						}
					// PDFA1, and the spreadsheet and presentation outputs, are not handled for
					// text documents.
					default:
						{
							Utils.raiseUnexpectedCodeBranchError();
							break;
						}
				}
			}

			/// <summary>
			/// Swaps width and height in any section whose dimensions contradict its orientation.
			/// Because &amp;&amp; binds tighter than ||, the test reads as (Landscape and narrower
			/// than tall) or (Portrait and wider than tall). For example, Landscape 612x792 becomes
			/// 792x612. The same document is changed in place and returned.
			/// </summary>
			static Document fixDocumentOrientation(Document doc)
			{
				for (var i = 0; i < doc.Sections.Count; ++i)
				{
					var pageSetup = doc.Sections[i].PageSetup;
					if ((pageSetup.Orientation == Orientation.Landscape) &&
							pageSetup.PageWidth < pageSetup.PageHeight ||
							(pageSetup.Orientation == Orientation.Portrait) &&
							pageSetup.PageWidth > pageSetup.PageHeight)
					{
						var t = pageSetup.PageWidth;
						pageSetup.PageWidth = pageSetup.PageHeight;
						pageSetup.PageHeight = t;
					}
				}
				return doc;
			}

			/// <summary>
			/// Places each HTML image under the image folder. A relative image folder is resolved
			/// against the base folder, and an empty base folder leaves it relative to the current
			/// directory.
			/// </summary>
			class ImageSavingCB : IImageSavingCallback
			{
				readonly string _baseFolder;
				readonly string _imageFolder;

				public ImageSavingCB(string baseFolder, string imageFolder)
				{
					_baseFolder = baseFolder;
					_imageFolder = imageFolder;
				}

				void IImageSavingCallback.ImageSaving(ImageSavingArgs args)
				{
					var imageFolder = _imageFolder;
					if (!Path.IsPathRooted(imageFolder))
					{
						imageFolder = Path.Combine(_baseFolder, imageFolder);
					}
					// The folder is created when an image arrives and it is missing.
					// CreateDirectory also builds any missing parent folders.
					if (!Directory.Exists(imageFolder))
					{
						Directory.CreateDirectory(imageFolder);
					}
					// The library writes the image into this stream. FileMode.Create overwrites an
					// existing file with the same name.
					args.ImageStream = new FileStream(
							Path.Combine(imageFolder, args.ImageFileName), FileMode.Create);
				}
			}

			/// <summary>
			/// Decodes the whole buffer as text, replaces each platform newline with CRLF and
			/// writes the result as UTF-8 without a byte-order mark. Disposing the reader also
			/// disposes inputStream.
			/// </summary>
			static void convertToCRLF(Stream inputStream, Stream outputStream)
			{
				using (var sourceStreamReader = new System.IO.StreamReader(inputStream))
				{
					var mhtml = sourceStreamReader.ReadToEnd().Replace(System.Environment.NewLine, CRLF);
					var buffer = System.Text.Encoding.UTF8.GetBytes(mhtml);
					outputStream.Write(buffer, 0, buffer.Length);
				}
			}

		}
	}
}
