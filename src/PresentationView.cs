/*
 * Wraps one loaded presentation, with font substitution applied, for a caller that queries slide
 * count and size and renders slides as raw pixels into memory the caller owns. To render a slide,
 * it draws a thumbnail at the requested pixel size, locks the thumbnail's bits and copies the
 * whole locked area into the caller's buffer.
 */
using System;
using System.IO;
using Aspose.Slides;

namespace AsposeBindings
{
	public class PresentationView
	{
		readonly IPresentation _presentation;

		public struct SlideInfo
		{
			public float width;
			public float height;
		}

		/// <summary>
		/// The casts throw if either object is not a Stream. Loading goes through getLoader, which
		/// applies the license first.
		/// </summary>
		public PresentationView(object inputStream, object licenseStream)
		{
			_presentation = PresentationDocConverter.getLoader(
				(Stream)licenseStream).load((Stream)inputStream, true);
		}

		public int getSlidesCount()
		{
			return _presentation.Slides.Count;
		}

		public SlideInfo getSlideInfo()
		{
			SlideInfo r;
			// Every slide returns the same value, because this is the presentation's slide size
			// and not a per-slide measure.
			r.width = _presentation.SlideSize.Size.Width;
			r.height = _presentation.SlideSize.Size.Height;
			return r;
		}

		public unsafe void renderSlideWithSizeEx(int index, IntPtr buffer, int bufferSize, int widthPx, int heightPx)
		{
			renderSlideWithSize(index, buffer.ToPointer(), bufferSize, widthPx, heightPx);
		}

		/// <summary>
		/// The buffer must hold Stride times height bytes in the thumbnail's own pixel format. For
		/// example, 100x50 pixels at 4 bytes each gives a stride of 400 and needs 20000 bytes.
		/// </summary>
		public unsafe void renderSlideWithSize(int index, void* buffer, int bufferSize, int widthPx, int heightPx)
		{
			if (index < 0 || index >= _presentation.Slides.Count)
			{
				Utils.raiseSlideIndexOutOfRangeError();
			}
			var slide = _presentation.Slides[index];
			var size = new System.Drawing.Size(widthPx, heightPx);

			// see also: https://docs.aspose.com/slides/net/working-with-thumbnails-3/
			using var thumbnail = slide.GetThumbnail(size);
			var rectangle = new System.Drawing.Rectangle(
					0, 0, thumbnail.Width, thumbnail.Height);
			var bitmapData = thumbnail.LockBits(
					rectangle,
					System.Drawing.Imaging.ImageLockMode.ReadOnly,
					thumbnail.PixelFormat);
			try
			{
				var fromBuffer = bitmapData.Scan0;
				var n = bitmapData.Stride * thumbnail.Height;
				// Checked before the copy, so a short buffer raises OutputBufferTooSmall instead
				// of being written past its end. UnlockBits still runs through finally.
				if (n > bufferSize)
				{
					Utils.raiseOutputBufferTooSmallError();
				}
				copyMemory(buffer, fromBuffer.ToPointer(), n);
			}
			finally
			{
				thumbnail.UnlockBits(bitmapData);
			}
		}

		unsafe void copyMemory(void* dst, void* src, int bytesToCopy)
		{
			var pDst = (byte*)dst;
			var pSrc = (byte*)src;
			// Copies one byte at a time. A count of zero or less copies nothing.
			for (var i = 0; i < bytesToCopy; ++i)
			{
				*pDst = *pSrc;
				++pDst;
				++pSrc;
			}
		}
	}
}
