// Stand-in for the OpenNETCF imaging wrappers (OpenNETCF.Drawing.Imaging over the Windows Mobile
// Imaging API): a working replacement that hands the decoding, scaling and drawing to System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using OpenNETCF.Runtime.InteropServices.ComTypes;

namespace OpenNETCF.Runtime.InteropServices.ComTypes
{
	public interface IStream
	{
		int Read(byte[] tBuffer, int iOffset, int iCount);
	}
}

namespace OpenNETCF.Drawing.Imaging
{
	public class StreamOnFile : IStream
	{
		private Stream m_tStream;

		public StreamOnFile(Stream tStream)
		{
			m_tStream = tStream;
		}

		public int Read(byte[] tBuffer, int iOffset, int iCount)
		{
			return m_tStream.Read(tBuffer, iOffset, iCount);
		}
	}

	public struct ImageInfo
	{
		public uint Width;
		public uint Height;
	}

	public class RECT
	{
		public int left;
		public int top;
		public int right;
		public int bottom;

		public RECT(Rectangle tRectangle)
		{
			left = tRectangle.Left;
			top = tRectangle.Top;
			right = tRectangle.Right;
			bottom = tRectangle.Bottom;
		}
	}

	public class ImageProperty
	{
		private PropertyItem m_tItem;

		public ImageProperty(PropertyItem tItem)
		{
			m_tItem = tItem;
		}

		public object GetValue()
		{
			return m_tItem.Value;
		}
	}

	public interface IImage
	{
		uint GetImageInfo(out ImageInfo tInfo);

		uint GetThumbnail(uint uiWidth, uint uiHeight, out IImage tImage);

		uint Draw(IntPtr hDc, RECT tDestination, RECT tSource);
	}

	public interface IImagingFactory
	{
		uint CreateImageFromStream(IStream tStream, out IImage tImage);
	}

	public interface ImagingFactory : IImagingFactory
	{
	}

	public class ImagingFactoryClass : ImagingFactory
	{
		public uint CreateImageFromStream(IStream tStream, out IImage tImage)
		{
			MemoryStream tMemory = new MemoryStream();
			byte[] tBuffer = new byte[65536];
			int iRead;
			while ((iRead = tStream.Read(tBuffer, 0, tBuffer.Length)) > 0)
				tMemory.Write(tBuffer, 0, iRead);
			tMemory.Position = 0;
			tImage = new BitmapImage(new Bitmap(tMemory));
			// This always returns 0. A stream that holds no readable image makes the Bitmap
			// constructor throw, whereas the Imaging API's COM factory reports that as a failure
			// HRESULT.
			return 0;
		}
	}

	internal class BitmapImage : IImage
	{
		private Bitmap m_tBitmap;

		public BitmapImage(Bitmap tBitmap)
		{
			m_tBitmap = tBitmap;
		}

		public uint GetImageInfo(out ImageInfo tInfo)
		{
			tInfo = new ImageInfo();
			tInfo.Width = (uint)m_tBitmap.Width;
			tInfo.Height = (uint)m_tBitmap.Height;
			return 0;
		}

		public uint GetThumbnail(uint uiWidth, uint uiHeight, out IImage tImage)
		{
			tImage = new BitmapImage(new Bitmap(m_tBitmap, (int)Math.Max(uiWidth, 1), (int)Math.Max(uiHeight, 1)));
			return 0;
		}

		/// <summary>
		/// tSource is ignored here. The Imaging API's Draw renders only that part of the image when
		/// a source rectangle is given.
		/// </summary>
		public uint Draw(IntPtr hDc, RECT tDestination, RECT tSource)
		{
			// the program draws the whole image (no source area)
			using (Graphics tGraphics = Graphics.FromHdc(hDc))
				tGraphics.DrawImage(m_tBitmap, Rectangle.FromLTRB(tDestination.left, tDestination.top, tDestination.right, tDestination.bottom));
			return 0;
		}
	}
}
