/*
 * Pairs the input formats that a converter family accepts with the getter that yields its
 * converter. The dispatcher registers the same getter once for each listed format.
 */
using System;
using System.Collections.Generic;

namespace AsposeBindings
{
	internal class DocConverterInfo
	{
		public readonly IEnumerable<InputFileFormat> sourceFileFormatsList;
		public readonly Func<DocConverter> converterGetter;

		public DocConverterInfo(IEnumerable<InputFileFormat> sourceFileFormatsList, Func<DocConverter> converterGetter)
		{
			this.sourceFileFormatsList = sourceFileFormatsList;
			this.converterGetter = converterGetter;
		}
	}
}
