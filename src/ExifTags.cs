namespace CaldaRa
{
	/// <summary>
	/// EXIF tag numbers (EXIF 2.2) of the tags that the program reads and writes.
	/// </summary>
	public enum TagId
	{
		GPSVersionID = 0x0000,
		GPSLatitudeRef = 0x0001,
		GPSLatitude = 0x0002,
		GPSLongitudeRef = 0x0003,
		GPSLongitude = 0x0004,
		ImageDescription = 0x010E,
		JPEGInterchangeFormat = 0x0201,
		JPEGInterchangeFormatLength = 0x0202,
		ExifIFD = 0x8769,
		GPSIFD = 0x8825,
		UserComment = 0x9286,
		InteroperabilityIFD = 0xA005
	}

	/// <summary>
	/// EXIF field types (EXIF 2.2).
	/// </summary>
	public enum TagType
	{
		BYTE = 1,
		ASCII = 2,
		SHORT = 3,
		LONG = 4,
		RATIONAL = 5,
		UNDEFINED = 7,
		SLONG = 9,
		SRATIONAL = 10
	}
}
