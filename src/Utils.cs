/*
 * Shared helpers: a foreach wrapper used with delegates, error raisers that each throw an
 * AsposeException with a fixed AsposeErrorCode, an assert that raises AssertionFailure, and a
 * check for installed fonts. Each raise method always throws, so code after a call to one never
 * runs.
 */
using System;
using System.Collections.Generic;

namespace AsposeBindings
{
	static class Utils
	{
		public static void enumerate<T>(IEnumerable<T> enumerable, Action<T> action)
		{
			foreach (var x in enumerable)
			{
				action(x);
			}
		}

		public static void raiseError(string message, AsposeErrorCode errorCode)
		{
			throw new AsposeException(message, errorCode);
		}

		public static void raiseUnsupportedFormatError(InputFileFormat inputFileFormat)
		{
			raiseError(inputFileFormat.ToString() + " format is unsupported", AsposeErrorCode.UnsupportedFormat);
		}

		public static void raiseUnexpectedCodeBranchError()
		{
			raiseError("Unexpected code branch reached", AsposeErrorCode.UnexpectedCodeBranch);
		}

		public static void raiseDigitalSignatureInBinaryDocumentError()
		{
			raiseError("Digital signatures in binary document detected", AsposeErrorCode.DigitalSignatureInBinaryDocument);
		}

		public static void raiseSlideIndexOutOfRangeError()
		{
			raiseError("Slide index is out of bound.", AsposeErrorCode.SlideIndexOutOfRange);
		}

		public static void raiseOutputBufferTooSmallError()
		{
			raiseError("Buffer size is too small.", AsposeErrorCode.OutputBufferTooSmall);
		}

		public static void assert(bool condition, string message)
		{
			if (!condition)
			{
				raiseError(message, AsposeErrorCode.AssertionFailure);
			}
		}

		/// <summary>
		/// Creating a FontFamily for an unknown name throws, which yields false. The name
		/// comparison is exact and case-sensitive, so a family that resolves under a different name
		/// also counts as absent.
		/// </summary>
		public static bool isFontPresent(string fontName)
		{
			try
			{
				var fontFamily = new System.Drawing.FontFamily(fontName);
				return fontName == fontFamily.Name;
			}
			catch
			{
				return false;
			}
		}
	}
}
