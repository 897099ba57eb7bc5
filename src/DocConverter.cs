/*
 * Declares the single conversion entry point that each format family implements and the dispatcher
 * calls with already-cast arguments.
 */
using System.IO;

namespace AsposeBindings
{
	internal interface DocConverter
	{
		void convertStream(
			Stream inputStream,
			Stream outputStream,
			OutputFileFormat outputFileFormat,
			SupplementaryArgs supplementaryArgs,
			Stream licenseStream
			);
	}
}
