/*
 * Tests the Exif reader and writer on small JPEG files in an exif folder under Ui.m_tFolder. Tags
 * written through AddTag and WriteFile are read back through a fresh Exif object. A second write
 * replaces the APP1 segment rather than adding one, and a file without APP1 gains one. A
 * hand-built big-endian TIFF block checks that Motorola byte order is parsed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace CaldaRa.Tests
{
	public class ExifTests
	{
		private static readonly string m_tFolder = Path.Combine(Ui.m_tFolder, "exif");

		/// <summary>
		/// Looks only at bytes 2 and 3, right after the FF D8 start-of-image marker, for the FF E1
		/// APP1 marker. A file shorter than four bytes throws.
		/// </summary>
		private static bool HasApp1(string tFileName)
		{
			byte[] tBytes = File.ReadAllBytes(tFileName);
			return tBytes[2] == 0xFF && tBytes[3] == 0xE1;
		}

		[Fact]
		public void WrittenTagsReadBackAndARewriteReplacesTheSegment()
		{
			string tPhoto = Ui.MakeJpeg(Path.Combine(m_tFolder, "roundtrip.jpg"), 120, 80, Color.Blue);
			Exif tExif = new Exif(tPhoto);
			tExif.AddTag(IfdType.IFD0, TagId.ImageDescription, TagType.ASCII, tExif.ConvertToAscii("First caption"));
			// Each sub-IFD's pointer tag goes into IFD0 before that IFD's own tags are added; its
			// 4-byte value is passed as zeros.
			tExif.AddTag(IfdType.IFD0, TagId.ExifIFD, TagType.LONG, new byte[4]);
			tExif.AddTag(IfdType.EXIF_IFD, TagId.UserComment, TagType.UNDEFINED, tExif.ConvertToUnicode("Zürich"));
			tExif.AddTag(IfdType.IFD0, TagId.GPSIFD, TagType.LONG, new byte[4]);
			tExif.AddTag(IfdType.GPS_IFD, TagId.GPSVersionID, TagType.BYTE, new byte[] { 2, 2, 0, 0 });
			// Three rationals for degrees, minutes and seconds: 8/1, 32/1 and 4500/1000, that is
			// 8° 32' 4.5''.
			tExif.AddTag(IfdType.GPS_IFD, TagId.GPSLongitude, TagType.RATIONAL, tExif.ConvertToRational(8, 1, 32, 1, 4500, 1000));
			tExif.WriteFile(null);
			long lLength = new FileInfo(tPhoto).Length;

			// Re-opening and changing only the caption shows that the other tags from the first
			// write are loaded and survive a rewrite.
			tExif = new Exif(tPhoto);
			tExif.AddTag(IfdType.IFD0, TagId.ImageDescription, TagType.ASCII, tExif.ConvertToAscii("Second"));
			tExif.WriteFile(null);

			Exif tRead = new Exif(tPhoto);
			Assert.Equal("Second", tRead.GetTag(IfdType.IFD0, TagId.ImageDescription).ValueString);
			Tag tComment = tRead.GetTag(IfdType.EXIF_IFD, TagId.UserComment);
			// The UserComment value starts with an 8-byte character-code prefix, and the UTF-16
			// text follows it. Decoding from offset 8 for SizeInBytes − 8 bytes gives "Zürich".
			Assert.Equal("Zürich", System.Text.Encoding.Unicode.GetString(tComment.m_tValue, 8, tComment.SizeInBytes - 8));
			Assert.Equal("0x02 0x02 0x00 0x00", tRead.GetTag(IfdType.GPS_IFD, TagId.GPSVersionID).ValueString);
			Assert.Equal("8/1 32/1 4500/1000", tRead.GetTag(IfdType.GPS_IFD, TagId.GPSLongitude).ValueString);
			// "First caption" (13 chars) replaced by "Second" (6 chars) must shrink the file by
			// exactly 7 bytes. A second APP1 or any other growth would fail this check.
			Assert.Equal(lLength - "First caption".Length + "Second".Length, new FileInfo(tPhoto).Length);
			// The picture still decodes at its original size, so the image data after APP1 was
			// carried over intact.
			using (Bitmap tBitmap = new Bitmap(tPhoto))
				Assert.Equal(new Size(120, 80), tBitmap.Size);
		}

		[Fact]
		public void AFileWithoutApp1GetsOne()
		{
			string tPhoto = Ui.MakeJpeg(Path.Combine(m_tFolder, "noapp1.jpg"), 60, 40, Color.Green);
			Assert.False(HasApp1(tPhoto));
			Exif tExif = new Exif(tPhoto);
			// A file with no Exif block loads without error and has an empty IFD0.
			Assert.Empty(tExif.m_tIfdList[(int)IfdType.IFD0].m_tTags);
			tExif.AddTag(IfdType.IFD0, TagId.ImageDescription, TagType.ASCII, tExif.ConvertToAscii("New"));
			tExif.WriteFile(null);

			Assert.True(HasApp1(tPhoto));
			Assert.Equal("New", new Exif(tPhoto).GetTag(IfdType.IFD0, TagId.ImageDescription).ValueString);
			using (Bitmap tBitmap = new Bitmap(tPhoto))
				Assert.Equal(new Size(60, 40), tBitmap.Size);
		}

		private static byte[] BigEndian(params uint[] tValues)
		{
			// Packs each value into four bytes, most significant first; for example 38 becomes 00
			// 00 00 26.
			return tValues.SelectMany(uiValue => new[] { (byte)(uiValue >> 24), (byte)(uiValue >> 16), (byte)(uiValue >> 8), (byte)uiValue }).ToArray();
		}

		private static byte[] Entry(int iId, int iType, uint uiCount, byte[] tValue)
		{
			// Builds one IFD entry in Motorola order: 2-byte id, 2-byte type, 4-byte count, then
			// the value or offset. tValue must be exactly 4 bytes so the entry is 12 bytes long.
			return new[] { (byte)(iId >> 8), (byte)iId, (byte)(iType >> 8), (byte)iType }.Concat(BigEndian(uiCount)).Concat(tValue).ToArray();
		}

		[Fact]
		public void AMotorolaFileIsRead()
		{
			// TIFF offsets: IFD0 at 8 (2 entries, 30 bytes), its text at 38, the GPS IFD at 46, its rational at 76
			byte[] tTiff = new byte[] { 0x4D, 0x4D, 0x00, 0x2A }.Concat(BigEndian(8))
				.Concat(new byte[] { 0, 2 })
				.Concat(Entry(0x010E, 2, 8, BigEndian(38)))
				.Concat(Entry(0x8825, 4, 1, BigEndian(46)))
				.Concat(BigEndian(0))
				.Concat(System.Text.Encoding.ASCII.GetBytes("Big end\0"))
				.Concat(new byte[] { 0, 2 })
				.Concat(Entry(0x0001, 2, 2, new byte[] { (byte)'S', 0, 0, 0 }))
				.Concat(Entry(0x0002, 5, 3, BigEndian(76)))
				.Concat(BigEndian(0))
				.Concat(BigEndian(33, 1, 51, 1, 54000, 1000))
				.ToArray();
			// The APP1 payload is the Exif header followed by the TIFF block. All TIFF offsets
			// count from the "MM" byte, not from the start of the file.
			byte[] tApp1 = System.Text.Encoding.ASCII.GetBytes("Exif\0\0").Concat(tTiff).ToArray();
			string tFileName = Path.Combine(m_tFolder, "motorola.jpg");
			Directory.CreateDirectory(m_tFolder);
			// The big-endian segment length counts its own 2 bytes plus the payload, hence the +
			// 2. The file is just start-of-image, APP1 and end-of-image, so only Exif parsing is
			// exercised.
			File.WriteAllBytes(tFileName, new byte[] { 0xFF, 0xD8, 0xFF, 0xE1, (byte)((tApp1.Length + 2) >> 8), (byte)(tApp1.Length + 2) }
				.Concat(tApp1).Concat(new byte[] { 0xFF, 0xD9 }).ToArray());

			Exif tExif = new Exif(tFileName);
			Assert.Equal("Big end", tExif.GetTag(IfdType.IFD0, TagId.ImageDescription).ValueString);
			// The 2-byte ASCII value "S\0" fits inline in the entry's 4-byte field and reads back
			// without its terminator.
			Assert.Equal("S", tExif.GetTag(IfdType.GPS_IFD, TagId.GPSLatitudeRef).ValueString);
			Assert.Equal("33/1 51/1 54000/1000", tExif.GetTag(IfdType.GPS_IFD, TagId.GPSLatitude).ValueString);
		}
	}
}
