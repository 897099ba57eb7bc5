/*
 * Exposes presentation loading, with optional font substitution, to code that renders slides
 * instead of converting them.
 */
using System.IO;
using Aspose.Slides;

namespace AsposeBindings
{
	internal interface PresentationLoader
	{
		IPresentation load(Stream inputStream, bool needsFontSubstitution);
	}
}
