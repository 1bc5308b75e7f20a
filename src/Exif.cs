/*
 * Reads the first APP1 segment of an image file into memory and parses its TIFF-structured tag
 * directories into five Ifd lists, indexed by IfdType. Callers can then add, remove, look up or
 * clear tags. WriteFile rebuilds the segment from those lists with CreateApp1Segment, which
 * recomputes every directory pointer and lays out the non-empty directories in enum order. It then
 * splices the new segment between the file bytes before the old segment and the bytes after it.
 * Tag values are kept little-endian throughout: big-endian input is byte-swapped on read, and
 * output is always little-endian.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;


namespace CaldaRa
{
	/// <summary>
	/// Describes all the different IFD types used in EXIF files.
	/// </summary>
	public enum IfdType
	{
		/// IFD0 type, contains information of the main image (if there is one). 
		IFD0,
		/// EXIF IFD type, contains information of Exif-specific tags. 
		EXIF_IFD,
		/// GPS IFD type, contains information of the GPS data. 
		GPS_IFD,
		/// Interoperability IFD type, contains information of the Exif interoperability. 
		INTEROPERABILITY_IFD,
		/// IFD1 type, contains thumbnail image information. 
		IFD1,
		/// Unknown IFD type, used by exif. 
		UNDEFINED
	}

	/// <summary>
	/// Define a <c>Tag</c> class.
	/// </summary>
	public class Tag
	{
		/// Tag id
		public TagId m_tId;
		/// Tag type
		public TagType m_tType;
		/// Tag count, in values of the tag type
		public int m_iSize;
		/// Tag value
		public byte[] m_tValue;

		/// <summary>
		/// Get the size of a tag.
		/// </summary>
		/// <returns>The size of a tag.</returns>
		public int SizeInBytes
		{
			// m_iSize counts values, not bytes, so it is multiplied by the type's width. For
			// example, 3 RATIONAL values take 24 bytes. Unknown types give 0, so they carry no
			// value bytes on read or write.
			get
			{
				switch (m_tType)
				{
					case TagType.BYTE:
					case TagType.ASCII:
					case TagType.UNDEFINED:
						return m_iSize;
					case TagType.SHORT:
						return m_iSize * 2;
					case TagType.LONG:
					case TagType.SLONG:
						return m_iSize * 4;
					case TagType.RATIONAL:
					case TagType.SRATIONAL:
						return m_iSize * 8;
					default:
						return 0;
				}
			}
		}

		/// <summary>
		/// Get the value of a tag.
		/// </summary>
		/// <returns>A string representing the tag value.</returns>
		public string ValueString
		{
			// Assumes m_tValue is little-endian, which ReadIfd and AddTag's callers provide.
			get
			{
				int i;
				string tValue = "";

				switch (m_tType)
				{
					case TagType.BYTE:
					case TagType.UNDEFINED:
						for (i = 0; i < m_iSize; i++)
						{
							if (i != 0) tValue += " ";

							// Bytes from 0x20 up to 0x7F are shown quoted as characters and all
							// others as two-digit hex, so a value of 0x41 0x05 reads "'A' 0x05".
							if ((m_tValue[i] >= 0x20) && (m_tValue[i] <= 0x007F))
							{
								tValue += "'" + Encoding.ASCII.GetString(m_tValue, i, 1) + "'";
							}
							else
							{
								tValue += "0x" + m_tValue[i].ToString("x2");
							}
						}
						break;
					case TagType.ASCII:
						for (i = 0; i < m_iSize; i++)
						{
							// The text ends at the first zero byte or after m_iSize bytes,
							// whichever comes first.
							if (m_tValue[i] == 0) break;
						}
						tValue = Encoding.ASCII.GetString(m_tValue, 0, i);
						break;
					case TagType.SHORT:
						for (i = 0; i < SizeInBytes; i += 2)
						{
							if (i != 0) tValue += " ";
							// Bytes 0x10 0x27 give 0x2710, which prints as 10000.
							tValue += ((m_tValue[i + 1] << 8) + m_tValue[i]);
						}
						break;
					case TagType.LONG:
						for (i = 0; i < SizeInBytes; i += 4)
						{
							if (i != 0) tValue += " ";
							// The uint casts keep LONG values unsigned, so bytes FF FF FF FF print
							// 4294967295.
							tValue += (
								((uint)m_tValue[i + 3] << 24) +
								((uint)m_tValue[i + 2] << 16) +
								((uint)m_tValue[i + 1] << 8) +
								(m_tValue[i])
							);
						}
						break;
					case TagType.SLONG:
						for (i = 0; i < SizeInBytes; i += 4)
						{
							if (i != 0) tValue += " ";
							// Without casts the top byte shifts into the int sign bit, so the same
							// bytes print -1.
							tValue += (
								(m_tValue[i + 3] << 24) +
								(m_tValue[i + 2] << 16) +
								(m_tValue[i + 1] << 8) +
								(m_tValue[i])
							);
						}
						break;
					case TagType.RATIONAL:
						for (i = 0; i < SizeInBytes; i += 8)
						{
							if (i != 0) tValue += " ";
							// Numerator and denominator are printed as "n/d" and are not divided,
							// so 1 and 2 read "1/2".
							tValue += (
								((uint)m_tValue[i + 3] << 24) +
								((uint)m_tValue[i + 2] << 16) +
								((uint)m_tValue[i + 1] << 8) +
								(m_tValue[i])
							);
							tValue += "/";
							tValue += (
								((uint)m_tValue[i + 7] << 24) +
								((uint)m_tValue[i + 6] << 16) +
								((uint)m_tValue[i + 5] << 8) +
								(m_tValue[i + 4])
							);
						}
						break;
					case TagType.SRATIONAL:
						for (i = 0; i < SizeInBytes; i += 8)
						{
							if (i != 0) tValue += " ";
							tValue += (
								(m_tValue[i + 3] << 24) +
								(m_tValue[i + 2] << 16) +
								(m_tValue[i + 1] << 8) +
								(m_tValue[i])
							);
							tValue += "/";
							tValue += (
								(m_tValue[i + 7] << 24) +
								(m_tValue[i + 6] << 16) +
								(m_tValue[i + 5] << 8) +
								(m_tValue[i + 4])
							);
						}
						break;
				}

				return tValue;
			}
		}
	};

	/// <summary>
	/// Define an <c>Ifd</c> class.
	/// </summary>
	public class Ifd
	{
		/// IFD type
		public IfdType m_tIfdType = IfdType.UNDEFINED;
		/// Tags
		public ArrayList m_tTags = new ArrayList();

		/// <summary>
		/// Initialize a new instance of the <c>Ifd</c> class.
		/// </summary>
		/// <param name="tIfdType">IFD type</param>
		public Ifd(IfdType tIfdType)
		{
			m_tIfdType = tIfdType;
		}

		/// <summary>
		/// Get the size of an IFD.
		/// </summary>
		/// <returns>The total size of an IFD (ifd size and extension size).</returns>
		public int Size
		{
			get
			{
				if (m_tTags.Count == 0)
				{
					return 0;
				}

				// A 2-byte entry count, 12 bytes per entry and a 4-byte next-directory pointer,
				// plus every value too large for its 4-byte entry field. For example, 3 tags with
				// one 16-byte value give 2+36+4+16 = 58.
				int iSize = 2 + 12 * m_tTags.Count + 4;
				foreach (Tag tExifTag in m_tTags)
				{
					if (tExifTag.SizeInBytes > 4)
					{
						iSize += tExifTag.SizeInBytes;
					}
				}

				return iSize;
			}
		}

		/// <summary>
		/// Get the size of an extension.
		/// </summary>
		/// <returns>The space taken by all the tag values that are larger than
		///      4 bytes before the next IFD.</returns>
		public int ExtensionOffset
		{
			get
			{
				if (m_tTags.Count == 0) return 0;

				// Equals 2 + 12n + 4, the length of the directory itself, so out-of-line values
				// start right after it.
				return (12 * m_tTags.Count + 6);
			}
		}
	};

	/// <summary>
	/// Define a <c>TiffInfo</c> class.
	/// </summary>
	internal class TiffInfo
	{
		/// True if the TIFF header gives little-endian byte order.
		public bool m_bLittleEndian;
		/// Version number
		public int m_iVersionNumber;
	};

	/// <summary>
	/// Define an <c>Exif</c> class.
	/// </summary>
	public class Exif
	{		
		/// <summary>
		/// Segment bytes read after the 2-byte length field. The TIFF header starts at index 6.
		/// </summary>
		private byte[] m_tBuffer;
		private TiffInfo m_tTiffInfo;
		private int m_iThumbnailOffset;
		private int m_iThumbnailSize;
		/// <summary>
		/// File offset of the segment's 0xFF marker byte, or 0 when no segment was found.
		/// </summary>
		private int m_iApp1Start;
		/// <summary>
		/// Whole segment length including marker and length bytes. WriteFile skips this many bytes
		/// of the source.
		/// </summary>
		private int m_iApp1Size;
		private string m_tFileName = "";
		/// <summary>
		/// One flag per IfdType slot, set by BeginIfd so that each directory is parsed at most
		/// once.
		/// </summary>
		private bool[] m_bIfdRead = new bool[5];
		/// Thumbnail buffer
		public byte[] m_tThumbnailBuffer;
		/// IFDs, indexed by IfdType
		public Ifd[] m_tIfdList = new Ifd[5];

		/// <summary>
		/// Initialize a new instance of the <c>Exif</c> class.
		/// </summary>
		/// <param name="tFileName">name of file</param>
		public Exif(string tFileName)
		{
			m_tFileName = tFileName;

			// The slot order must match the IfdType values, because every lookup indexes
			// m_tIfdList with (int) of the enum.
			m_tIfdList[0] = new Ifd(IfdType.IFD0);
			m_tIfdList[1] = new Ifd(IfdType.EXIF_IFD);
			m_tIfdList[2] = new Ifd(IfdType.GPS_IFD);
			m_tIfdList[3] = new Ifd(IfdType.INTEROPERABILITY_IFD);
			m_tIfdList[4] = new Ifd(IfdType.IFD1);

			// Parsing needs m_tBuffer, which only ReadApp1Segment fills, so this order is
			// required. Both open the file, so a missing file throws here.
			ReadApp1Segment();
			ParseExifData();
		}

		/// <summary>
		/// Finalize a <c>Exif</c> instance.
		/// </summary>
		~Exif()
		{
			//Clear all
			if (m_tBuffer != null)
			{
				m_tBuffer = null;
			}
		}

		/// <summary>
		/// Convert Ascii code and return buffer with result byte array.
		/// </summary>
		/// <param name="tString">The string to be converted.</param>
		/// <returns>A converted string data.</returns>
		public byte[] ConvertToAscii(string tString)
		{
			// One extra byte holds the zero terminator, so the count AddTag derives includes it.
			// Characters outside ASCII become '?' under Encoding.ASCII.
			byte[] tBuffer = new byte[tString.Length + 1];
			Encoding.ASCII.GetBytes(tString, 0, tString.Length, tBuffer, 0);
			tBuffer[tString.Length] = 0x00;

			return tBuffer;
		}

		/// <summary>
		/// Convert uint values into a byte array.
		/// </summary>
		/// <param name="tUintBuffer">The uint values to be converted.</param>
		/// <returns>The converted bytes.</returns>
		public byte[] ConvertToRational(params uint[] tUintBuffer)
		{
			// Each uint becomes 4 little-endian bytes. Passing (1, 2) gives 01 00 00 00 02 00 00
			// 00, which AddTag counts as one RATIONAL.
			byte[] tByteBuffer = new byte[tUintBuffer.Length * 4];

			int i = 0;
			foreach(uint tValue in tUintBuffer)
			{
				tByteBuffer[i++] = (byte)(tValue & 0x000000FF);
				tByteBuffer[i++] = (byte)((tValue & 0x0000FF00) >> 8);
				tByteBuffer[i++] = (byte)((tValue & 0x00FF0000) >> 16);
				tByteBuffer[i++] = (byte)((tValue & 0xFF000000) >> 24 );
			}

			return tByteBuffer;
		}

		/// <summary>
		/// Convert to unicode code and return buffer with result byte array.
		/// </summary>
		/// <param name="tString">The string to be converted.</param>
		/// <returns>A converted string data.</returns>
		public byte[] ConvertToUnicode(string tString)
		{
			// An 8-byte fixed prefix followed by UTF-16LE text, with no terminator.
			byte[] tBuffer = new byte[Encoding.Unicode.GetByteCount(tString) + 8];
			tBuffer[0] = 0x55;
			tBuffer[1] = 0x4e;
			tBuffer[2] = 0x49;
			tBuffer[3] = 0x43;
			tBuffer[4] = 0x4f;
			tBuffer[5] = 0x44;
			tBuffer[6] = 0x45;
			tBuffer[7] = 0x00;
			Encoding.Unicode.GetBytes(tString, 0, tString.Length, tBuffer, 8);

			return tBuffer;
		}
		
		/// <summary>
		/// Add EXIF Tag.
		/// </summary>
		/// <param name="tIfdType">Enum IFD type</param>
		/// <param name="tTagId">Enum Tagid</param>
		/// <param name="tTagType">Enum Tag type</param>
		/// <param name="tTagValue">Tag value</param>
		/// <returns>0=Success</returns>
		public int AddTag(IfdType tIfdType, TagId tTagId, TagType tTagType, byte[] tTagValue)
		{
			Tag tTag = null;

			// An existing tag with the same id is overwritten in place and keeps its position.
			// Otherwise a new tag is appended.
			foreach (Tag tExifTag in this.m_tIfdList[(int) tIfdType].m_tTags)
			{
				if (tExifTag.m_tId == tTagId)
				{
					tTag = tExifTag;
					break;
				}
			}

			if (tTag == null)
			{
				tTag = new Tag();
				this.m_tIfdList[(int) tIfdType].m_tTags.Add(tTag);
			}

			tTag.m_tId = tTagId;
			tTag.m_tType = tTagType;
			// The count is taken from the byte length. A 5-byte SHORT value gives count 2, so only
			// 4 bytes are ever written.
			switch (tTagType)
			{
				case TagType.BYTE:
				case TagType.ASCII:
				case TagType.UNDEFINED:
					tTag.m_iSize = tTagValue.Length;
					break;
				case TagType.SHORT:
					tTag.m_iSize = tTagValue.Length / 2;
					break;
				case TagType.LONG:
				case TagType.SLONG:
					tTag.m_iSize = tTagValue.Length / 4;
					break;
				case TagType.RATIONAL:
				case TagType.SRATIONAL:
					tTag.m_iSize = tTagValue.Length / 8;
					break;
				default:
					tTag.m_iSize = 0;
					break;
			}
			// Stores the caller's array itself. CreateApp1Segment later writes pointer offsets
			// into the value arrays of pointer tags.
			tTag.m_tValue = tTagValue;

			return 0;
		}
		
		/// <summary>
		/// Remove EXIF Tag.
		/// </summary>
		/// <param name="tIfdType">Enum IFD type</param>
		/// <param name="tTagId">Enum Tagid</param>
		/// <returns>0=Success</returns>
		public int RemoveTag(IfdType tIfdType, TagId tTagId)
		{
			// Only the first tag with that id is removed. The result is 0 whether or not one was
			// found.
			for (int i = 0; i < this.m_tIfdList[(int) tIfdType].m_tTags.Count; i++)
			{
				Tag tExifTag = (Tag) m_tIfdList[(int) tIfdType].m_tTags[i];
				if (tExifTag.m_tId == tTagId)
				{
					m_tIfdList[(int) tIfdType].m_tTags.RemoveAt(i);
					break;
				}
			}

			return 0;
		}
		
		/// <summary>
		/// Get Exif tag of certain IFD.
		/// </summary>
		/// <param name="tIfdType">Enum IFD type</param>
		/// <param name="tTagId">Enum Tagid</param>
		/// <returns>Tag class</returns>
		public Tag GetTag(IfdType tIfdType, TagId tTagId)
		{
			// Returns the stored object, so changing its fields changes what WriteFile emits.
			// Returns null when the id is absent.
			foreach (Tag tTag in m_tIfdList[(int) tIfdType].m_tTags)
			{
				if (tTag.m_tId == tTagId)
				{
					return tTag;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Clear IFD with selected IFD type.
		/// </summary>
		/// <param name="tIfdType">Enum IFD type</param>
		/// <returns>0=Success</returns>
		public int ClearIfd(IfdType tIfdType)
		{
			// The parent's pointer tag is removed as well, so no pointer remains to a directory
			// that will not be written. IFD0 and IFD1 have no pointer tag to remove.
			switch (tIfdType)
			{
				case IfdType.EXIF_IFD:
					this.RemoveTag(IfdType.IFD0, TagId.ExifIFD);
					break;
				case IfdType.INTEROPERABILITY_IFD:
					this.RemoveTag(IfdType.EXIF_IFD, TagId.InteroperabilityIFD);
					break;
				case IfdType.GPS_IFD:
					this.RemoveTag(IfdType.IFD0, TagId.GPSIFD);
					break;
			}

			this.m_tIfdList[(int) tIfdType] = new Ifd(tIfdType);

			return 0;
		}

		/// <summary>
		/// Write <c>Exif</c> with name of file.
		/// </summary>
		/// <param name="tFileName">name of file</param>
		/// <returns>0=Success</returns>
		public int WriteFile(string tFileName)
		{
			// Number of source bytes to copy before the new segment.
			int iTransferLength = m_iApp1Start;
			int iApp1Size = m_iApp1Size;

			// When no segment was found, the first 2 bytes are copied and the new segment is
			// inserted after them, with nothing skipped.
			if (iTransferLength == 0 && iApp1Size == 0)
			{
				iTransferLength = 2;
			}

			// With no target name, output goes to a .tmp file that replaces the source once it is
			// complete.
			if (tFileName == null)
			{
				tFileName = m_tFileName + ".tmp";
			}

			byte[] tApp1SegmentBuffer = CreateApp1Segment();
			FileStream tSourceStream = new FileStream(m_tFileName, FileMode.Open);
			FileStream tDestinationStream = null;
			try
			{
				tDestinationStream = new FileStream(tFileName, FileMode.Create);
				byte[] tBuffer = new byte[65536];
				int iReadWriteLength = tBuffer.Length;

				int iWriteTotal = 0;
				while (iReadWriteLength == tBuffer.Length)
				{
					// Math.Min stops the copy at the old segment. With a start of 2, the first
					// read returns 2 bytes, and since 2 is less than 65536 the loop ends.
					iReadWriteLength = tSourceStream.Read(tBuffer, 0, Math.Min(tBuffer.Length, iTransferLength - iWriteTotal));
					tDestinationStream.Write(tBuffer, 0, iReadWriteLength);
					iWriteTotal += iReadWriteLength;
				}
				// A null segment, meaning no tags and no thumbnail, means the old segment is
				// dropped rather than replaced.
				if (tApp1SegmentBuffer != null)
				{
					tDestinationStream.Write(tApp1SegmentBuffer, 0, tApp1SegmentBuffer.Length);
				}
				// Skips the old segment in the source.
				tSourceStream.Seek(iTransferLength + iApp1Size, SeekOrigin.Begin);
				iReadWriteLength = tBuffer.Length;
				while (iReadWriteLength == tBuffer.Length)
				{
					iReadWriteLength = tSourceStream.Read(tBuffer, 0, tBuffer.Length);
					tDestinationStream.Write(tBuffer, 0, iReadWriteLength);
				}
			}
			finally
			{
				if (tDestinationStream != null) tDestinationStream.Close();
				tSourceStream.Close();
			}

			// Both streams are closed by now, so the original can be deleted and the temporary
			// file renamed over it.
			if (tFileName == m_tFileName + ".tmp")
			{
				File.Delete(m_tFileName);
				File.Move(tFileName, m_tFileName);
			}

			return 0;
		}
		
		//---------------------------------
		// Private functions
		//---------------------------------
		private byte[] CreateApp1Segment()
		{
			int index = 0;

			// 2 marker bytes, 2 length bytes, a 6-byte identifier and an 8-byte TIFF header.
			int length = 18;
			length += this.m_tIfdList[0].Size;
			length += this.m_tIfdList[1].Size;
			length += this.m_tIfdList[2].Size;
			length += this.m_tIfdList[3].Size;
			length += this.m_tIfdList[4].Size;
			length += this.m_iThumbnailSize;

			// Only the fixed header would be written, so there is nothing to insert.
			if (length == 18) return null;

			byte[] buffer = new byte[length];
			buffer[index++] = 0xFF;
			buffer[index++] = 0xE1;
			// The length field excludes the 2 marker bytes and is written high byte first.
			buffer[index++] = (byte)((length - 2) >> 8);
			buffer[index++] = (byte)((length - 2) & 0x00FF);
			buffer[index++] = 0x45;
			buffer[index++] = 0x78;
			buffer[index++] = 0x69;
			buffer[index++] = 0x66;
			buffer[index++] = 0x00;
			buffer[index++] = 0x00;
			// The byte-order mark that ParseExifData reads as little-endian, then the version word
			// and a first-directory offset of 8.
			buffer[index++] = 0x49;
			buffer[index++] = 0x49;
			buffer[index++] = 0x2A;
			buffer[index++] = 0x00;
			buffer[index++] = 0x08;
			buffer[index++] = 0x00;
			buffer[index++] = 0x00;
			buffer[index++] = 0x00;

			// Directories are written in enum order, and empty ones are skipped and take no space
			// because their Size is 0. The pointer offsets below assume exactly this order.
			foreach (Ifd exifIfd in this.m_tIfdList)
			{
				if (exifIfd.m_tTags.Count != 0)
				{
					// TIFF offsets are relative to buffer index 10. This is where this directory's
					// out-of-line values go. For example, IFD0 at index 18 with 3 tags gives 42 +
					// 18 - 10 = 50.
					int extensionOffset = exifIfd.ExtensionOffset + index - 10;
					int gpsOffset;
					int interoperabilityOffset;
					int thumbnailOffset;
					int exifOffset;

					//Number of tags in this IFD
					buffer[index++] = (byte)(exifIfd.m_tTags.Count);
					buffer[index++] = (byte)(exifIfd.m_tTags.Count >> 8);

					//Exif data in TIFF header
					foreach (Tag exifTag in exifIfd.m_tTags)
					{
						switch (exifTag.m_tId)
						{
							case TagId.GPSIFD:
								// The GPS directory follows IFD0 and the EXIF directory. The
								// offset is patched into the tag's own value before the entry is
								// written, so that value needs at least 4 bytes.
								gpsOffset = 8 + m_tIfdList[0].Size + m_tIfdList[1].Size;
								exifTag.m_tValue[0] = (byte)gpsOffset;
								exifTag.m_tValue[1] = (byte)(gpsOffset >> 8);
								exifTag.m_tValue[2] = (byte)(gpsOffset >> 16);
								exifTag.m_tValue[3] = (byte)(gpsOffset >> 24);
								break;
							case TagId.InteroperabilityIFD:
								interoperabilityOffset = 8 + m_tIfdList[0].Size + m_tIfdList[1].Size +m_tIfdList[2].Size;
								exifTag.m_tValue[0] = (byte)interoperabilityOffset;
								exifTag.m_tValue[1] = (byte)(interoperabilityOffset >> 8);
								exifTag.m_tValue[2] = (byte)(interoperabilityOffset >> 16);
								exifTag.m_tValue[3] = (byte)(interoperabilityOffset >> 24);
								break;
							case TagId.ExifIFD:
								exifOffset = 8 + m_tIfdList[0].Size;
								exifTag.m_tValue[0] = (byte)exifOffset;
								exifTag.m_tValue[1] = (byte)(exifOffset >> 8);
								exifTag.m_tValue[2] = (byte)(exifOffset >> 16);
								exifTag.m_tValue[3] = (byte)(exifOffset >> 24);
								break;
							case TagId.JPEGInterchangeFormat:
								// Thumbnail data follows all five directories, where it is copied
								// at the end.
								thumbnailOffset = 8 + m_tIfdList[0].Size + m_tIfdList[1].Size + m_tIfdList[2].Size + m_tIfdList[3].Size + m_tIfdList[4].Size;
								exifTag.m_tValue[0] = (byte)thumbnailOffset;
								exifTag.m_tValue[1] = (byte)(thumbnailOffset >> 8);
								exifTag.m_tValue[2] = (byte)(thumbnailOffset >> 16);
								exifTag.m_tValue[3] = (byte)(thumbnailOffset >> 24);
								break;
						}

						buffer[index++] = (byte)exifTag.m_tId;
						buffer[index++] = (byte)((int)exifTag.m_tId >> 8);
						buffer[index++] = (byte)exifTag.m_tType;
						buffer[index++] = (byte)((int)exifTag.m_tType >> 8);
						buffer[index++] = (byte)(exifTag.m_iSize);
						buffer[index++] = (byte)(exifTag.m_iSize >> 8);
						buffer[index++] = (byte)(exifTag.m_iSize >> 16);
						buffer[index++] = (byte)(exifTag.m_iSize >> 24);
						// Values of up to 4 bytes go inline, and the unused field bytes stay zero
						// from the new array. Larger values go at extensionOffset + 10 as a buffer
						// index, and the offset advances past them.
						if (exifTag.SizeInBytes <= 4)
						{
							Array.Copy(exifTag.m_tValue, 0, buffer, index, exifTag.SizeInBytes);
							index += 4;
						}
						else
						{
							buffer[index++] = (byte)extensionOffset;
							buffer[index++] = (byte)(extensionOffset >> 8);
							buffer[index++] = (byte)(extensionOffset >> 16);
							buffer[index++] = (byte)(extensionOffset >> 24);
							Array.Copy(exifTag.m_tValue, 0, buffer, extensionOffset + 10, exifTag.SizeInBytes);
							extensionOffset += exifTag.SizeInBytes;
						}
					}		
			
					int nextIfdOffset = 0;
					// Only IFD0 links onward, and only when IFD1 has tags. The pointer is IFD1's
					// TIFF offset: 8 plus the sizes of the four directories before it.
					if (exifIfd.m_tIfdType == IfdType.IFD0 && m_tIfdList[(int)IfdType.IFD1].Size > 0)
					{
						nextIfdOffset += this.m_tIfdList[0].Size;
						nextIfdOffset += this.m_tIfdList[1].Size;
						nextIfdOffset += this.m_tIfdList[2].Size;
						nextIfdOffset += this.m_tIfdList[3].Size;
						nextIfdOffset += 8;
					}
					buffer[index++] = (byte)(nextIfdOffset);
					buffer[index++] = (byte)(nextIfdOffset >> 8);
					buffer[index++] = (byte)(nextIfdOffset >> 16);
					buffer[index++] = (byte)(nextIfdOffset >> 24);

					// Skips the out-of-line value area already filled above, leaving index at the
					// next directory's start.
					index += exifIfd.Size - exifIfd.ExtensionOffset;
				}
			}

			if (m_tThumbnailBuffer != null)
			{
				Array.Copy(m_tThumbnailBuffer, 0, buffer, index, m_tThumbnailBuffer.Length);
			}

			return buffer;
		}
		
		private void ReadApp1Segment()
		{
			bool isApp1Segment = false;
			int marker;
			int length1, length2;
			
			FileStream sourceStream = new FileStream(m_tFileName, FileMode.Open, FileAccess.Read);
			// Finds the first 0xFF byte followed by 0xE1. The second ReadByte consumes that byte
			// even when it does not match.
			while ((marker = sourceStream.ReadByte()) != -1)
			{
				if (marker == 0xff && sourceStream.ReadByte() == 0xe1)
				{
					isApp1Segment = true;
					break;
				}
			}
			
			if (isApp1Segment)
			{
				length1 = sourceStream.ReadByte();
				if (length1 != -1)
				{
					length2 = sourceStream.ReadByte();
					if (length2 != -1)
					{
						// The stream is now past the 2 marker bytes and 2 length bytes, so
						// subtracting 4 gives the marker's file offset.
						this.m_iApp1Start = (int) sourceStream.Position - 4;
						// The length is big-endian and counts its own 2 bytes, so adding 2 for the
						// marker gives the whole segment. For example, 0x01 0x00 gives 258.
						this.m_iApp1Size = (length1 * 0x0100) + length2 + 2;
						m_tBuffer = new byte[length1 * 0x0100 + length2];

						sourceStream.Read(m_tBuffer, 0, length1 * 0x0100 + length2);
					}
				}
			}
			sourceStream.Close();
		}
		
		private void ParseExifData()
		{
			// At least the 6-byte identifier and the 8-byte TIFF header are needed. Without them
			// every IFD stays empty.
			if (m_tBuffer == null || m_tBuffer.Length < 14) return;

			int iIndex = 0;
		
			if (m_tBuffer[0] == 0x45 && m_tBuffer[1] == 0x78 && m_tBuffer[2] == 0x69 && m_tBuffer[3] == 0x66 && m_tBuffer[4] == 0x00)
			{
				// The TIFF header starts at index 6, so any TIFF offset maps to buffer index
				// offset + 6.
				iIndex += 6;
				m_tTiffInfo = new TiffInfo();
				// Any other mark clears m_tTiffInfo and leaves all directories empty.
				if (m_tBuffer[iIndex] == 0x49 && m_tBuffer[iIndex + 1] == 0x49) m_tTiffInfo.m_bLittleEndian = true;
				else if (m_tBuffer[iIndex] == 0x4D && m_tBuffer[iIndex + 1] == 0x4D) m_tTiffInfo.m_bLittleEndian = false;
				else
				{
					m_tTiffInfo = null;
					return;
				}

				iIndex += 2;
				m_tTiffInfo.m_iVersionNumber = ReadWord(ref m_tBuffer, ref iIndex);
				int iOffset = ReadLong(ref m_tBuffer, ref iIndex);
				
				// iIndex is 14 here, so this is iOffset + 6. An offset of 8 yields index 14.
				ReadIfd(ref m_tBuffer, iOffset + iIndex - 8, ref m_tIfdList[(int)IfdType.IFD0].m_tTags);

				// Runs after all directories are read, because they supply the thumbnail offset
				// and size.
				ReadThumbnail(ref m_tBuffer);
			}
		}
		
		private void ReadIfd(ref byte[] tBuffer, int iIndex, ref ArrayList tTags)
		{
			// Refusing a second read of the same directory stops pointer cycles from recursing
			// forever. An early return leaves the tags read so far in place.
			if (!BeginIfd(tTags)) return;
			if (!IsInRange(tBuffer, iIndex, 2)) return;

			int iNumberOfTags = ReadWord(ref tBuffer, ref iIndex);
			for (int i = 0; i < iNumberOfTags; i++)
			{
				if (!IsInRange(tBuffer, iIndex, 12)) return;

				int iOffset = 0;
				Tag tExifTag = new Tag();

				tExifTag.m_tId = (TagId) ReadWord(ref tBuffer, ref iIndex);
				tExifTag.m_tType = (TagType) ReadWord(ref tBuffer, ref iIndex);
				tExifTag.m_iSize = ReadLong(ref tBuffer, ref iIndex);
				// ReadLong returns a signed int, so counts of 2^31 or more arrive negative and are
				// rejected here.
				if (tExifTag.m_iSize < 0 || tExifTag.m_iSize > tBuffer.Length) return;
				// For inline values the 4-byte field is also read as a long into iOffset, which
				// serves as a directory pointer or thumbnail length below.
				if (tExifTag.SizeInBytes <= 4)
				{
					tExifTag.m_tValue = new byte[tExifTag.SizeInBytes];
					Array.Copy(tBuffer, iIndex, tExifTag.m_tValue, 0, tExifTag.SizeInBytes);
					iOffset = ReadLong(ref tBuffer, ref iIndex);
				}
				else
				{
					// Out-of-line values are at the TIFF offset plus 6 in m_tBuffer.
					int iOldIndex = ReadLong(ref tBuffer, ref iIndex) + 6;
					if (!IsInRange(tBuffer, iOldIndex, tExifTag.SizeInBytes)) return;
					tExifTag.m_tValue = new byte[tExifTag.SizeInBytes];
					Array.Copy(tBuffer, iOldIndex, tExifTag.m_tValue, 0, tExifTag.SizeInBytes);
				}

				// Swapping big-endian values keeps every stored value little-endian, as
				// ValueString and CreateApp1Segment expect.
				if (!m_tTiffInfo.m_bLittleEndian) ConvertEndian(ref tExifTag);

				// Child directories are parsed recursively before the pointer tag itself is added
				// to the parent list.
				switch (tExifTag.m_tId)
				{
					case TagId.GPSIFD:
						ReadIfd(ref tBuffer, iOffset + 6, ref m_tIfdList[(int)IfdType.GPS_IFD].m_tTags);
						break;
					case TagId.InteroperabilityIFD:
						ReadIfd(ref tBuffer, iOffset + 6, ref m_tIfdList[(int)IfdType.INTEROPERABILITY_IFD].m_tTags);
						break;
					case TagId.ExifIFD:
						ReadIfd(ref tBuffer, iOffset + 6, ref m_tIfdList[(int)IfdType.EXIF_IFD].m_tTags);
						break;
					case TagId.JPEGInterchangeFormat:
						this.m_iThumbnailOffset = iOffset + 6;
						break;
					case TagId.JPEGInterchangeFormatLength:
						this.m_iThumbnailSize = iOffset;
						break;
				}

				tTags.Add(tExifTag);
			}

			if (!IsInRange(tBuffer, iIndex, 4)) return;

			int iNextIfd = ReadLong(ref tBuffer, ref iIndex);
			// Only IFD0's next-directory pointer is followed, and it leads to IFD1.
			if (iNextIfd != 0 && tTags == m_tIfdList[(int)IfdType.IFD0].m_tTags)
			{
				ReadIfd(ref tBuffer, iNextIfd + 6, ref m_tIfdList[(int)IfdType.IFD1].m_tTags);
			}
		}

		private bool BeginIfd(ArrayList tTags)
		{
			// Matches the slot by list reference, not contents. A list that belongs to no slot is
			// never read.
			for (int i = 0; i < m_tIfdList.Length; i++)
			{
				if (m_tIfdList[i].m_tTags == tTags)
				{
					if (m_bIfdRead[i]) return false;
					m_bIfdRead[i] = true;
					return true;
				}
			}
			return false;
		}

		private static bool IsInRange(byte[] tBuffer, int iIndex, int iCount)
		{
			// Comparing against Length - iCount avoids the int overflow that iIndex + iCount could
			// hit. With length 100 and index 98, a count of 2 passes and 3 fails.
			return iIndex >= 0 && iCount >= 0 && iIndex <= tBuffer.Length - iCount;
		}
		
		private void ReadThumbnail(ref byte[] tBuffer)
		{
			if (this.m_iThumbnailOffset != 0 && this.m_iThumbnailSize != 0)
			{
				if (IsInRange(tBuffer, this.m_iThumbnailOffset, this.m_iThumbnailSize))
				{
					this.m_tThumbnailBuffer = new byte[this.m_iThumbnailSize];
					Array.Copy(tBuffer, this.m_iThumbnailOffset, this.m_tThumbnailBuffer, 0, this.m_iThumbnailSize);
				}
				else
				{
					// An out-of-range thumbnail is dropped and its size zeroed, so
					// CreateApp1Segment reserves no space for it.
					this.m_iThumbnailSize = 0;
				}
			}
		}

		private int ReadWord(ref byte[] tBuffer, ref int iIndex)
		{
			int iWord = 0;

			// The byte order follows the TIFF header. There is no bounds check here, so callers
			// check first with IsInRange.
			if (m_tTiffInfo.m_bLittleEndian) iWord = (tBuffer[iIndex + 1] << 8) + tBuffer[iIndex];
			else iWord = (tBuffer[iIndex] << 8) + tBuffer[iIndex + 1];

			iIndex += 2;
			return iWord;
		}

		private int ReadLong(ref byte[] tBuffer, ref int iIndex)
		{
			int iLwrd = 0;

			// Bytes with the top bit set give a negative int, because the shift goes into the sign
			// bit.
			if (m_tTiffInfo.m_bLittleEndian) iLwrd = (tBuffer[iIndex +3] << 24) + (tBuffer[iIndex + 2] << 16) + (tBuffer[iIndex + 1] << 8) + tBuffer[iIndex];
			else iLwrd = (tBuffer[iIndex] << 24) + (tBuffer[iIndex + 1] << 16) + (tBuffer[iIndex + 2] << 8) + tBuffer[iIndex + 3];

			iIndex += 4;
			return iLwrd;
		}

		private void ConvertEndian(ref Tag tExifTag)
		{
			byte[] tTempBuffer = new Byte[8];
			
			// Each multi-byte value is reversed in place. Rationals reverse numerator and
			// denominator separately, so they stay in order. Single-byte types are left alone.
			switch (tExifTag.m_tType)
			{
				case TagType.BYTE: //byte, 1 byte
				case TagType.ASCII: //ascii, 1byte
				case TagType.UNDEFINED: //undefined, 1 byte
					break;
				case TagType.SHORT: //unsigned short, 2 byte
					for (int i = 0; i < tExifTag.SizeInBytes; i += 2)
					{
						tTempBuffer[0] = tExifTag.m_tValue[i + 1];
						tTempBuffer[1] = tExifTag.m_tValue[i];

						tExifTag.m_tValue[i + 0] = tTempBuffer[0];
						tExifTag.m_tValue[i + 1] = tTempBuffer[1];
					}
					break;
				case TagType.LONG: //unsigned long, 4 byte
				case TagType.SLONG: //signed long, 4 byte
					for (int i = 0; i < tExifTag.SizeInBytes; i += 4)
					{
						tTempBuffer[0] = tExifTag.m_tValue[i + 3];
						tTempBuffer[1] = tExifTag.m_tValue[i + 2];
						tTempBuffer[2] = tExifTag.m_tValue[i + 1];
						tTempBuffer[3] = tExifTag.m_tValue[i];

						tExifTag.m_tValue[i + 0] = tTempBuffer[0];
						tExifTag.m_tValue[i + 1] = tTempBuffer[1];
						tExifTag.m_tValue[i + 2] = tTempBuffer[2];
						tExifTag.m_tValue[i + 3] = tTempBuffer[3];
					}
					break;
				case TagType.RATIONAL: //unsigned rational, 8 byte
				case TagType.SRATIONAL: //signed rational, 8 byte
					for (int i = 0; i < tExifTag.SizeInBytes; i += 8)
					{
						tTempBuffer[0] = tExifTag.m_tValue[i + 3];
						tTempBuffer[1] = tExifTag.m_tValue[i + 2];
						tTempBuffer[2] = tExifTag.m_tValue[i + 1];
						tTempBuffer[3] = tExifTag.m_tValue[i];
						tTempBuffer[4] = tExifTag.m_tValue[i + 7];
						tTempBuffer[5] = tExifTag.m_tValue[i + 6];
						tTempBuffer[6] = tExifTag.m_tValue[i + 5];
						tTempBuffer[7] = tExifTag.m_tValue[i + 4];

						tExifTag.m_tValue[i + 0] = tTempBuffer[0];
						tExifTag.m_tValue[i + 1] = tTempBuffer[1];
						tExifTag.m_tValue[i + 2] = tTempBuffer[2];
						tExifTag.m_tValue[i + 3] = tTempBuffer[3];
						tExifTag.m_tValue[i + 4] = tTempBuffer[4];
						tExifTag.m_tValue[i + 5] = tTempBuffer[5];
						tExifTag.m_tValue[i + 6] = tTempBuffer[6];
						tExifTag.m_tValue[i + 7] = tTempBuffer[7];
					}
					break;
			}
		}
	};
}
