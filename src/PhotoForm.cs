/*
 * Shows one photo file with its caption, coordinates, pixel size and file size, and lets the user
 * change the caption, tag the photo with the last GPS fix, pick another photo or open an upload
 * dialog. The caller must set m_tGps, m_tFileName and the upload fields before the form loads,
 * because PhotoForm_Load reads them. LoadPhoto reads the image size, then the EXIF tags, then an
 * optional ".loc" text file beside the photo; caption edits and manual geotagging go back into the
 * file through WriteExifInfo. GPS events are marshalled to the form's thread and shown in the
 * status bar. PhotoForm_Paint draws the photo through a cached offscreen bitmap, which LoadPhoto
 * and PhotoForm_Resize throw away so it is rebuilt.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using CaldaRa.Properties;
using Microsoft.WindowsCE.Forms;
using Microsoft.WindowsMobile.Forms;
using OpenNETCF.Drawing.Imaging;
using OpenNETCF.Runtime.InteropServices.ComTypes;

namespace CaldaRa {
	public class PhotoForm : Form {
		private System.ComponentModel.IContainer components;
		private MainMenu PhotoMenu;
		private MenuItem PhotoMenuItem;
		private MenuItem EnterCommentMenuItem;
		private Label PhotoCaptionLabel;
		private Label PhotoLocationLabel;
		private MainMenu CaptionMenu;
		private MenuItem OkMenuItem;
		private MenuItem CancelMenuItem;
		private MenuItem ManualGeotaggingMenuItem;
		private StatusBar GpsStatusBar;
		private MenuItem SelectPhotoMenuItem;
		private MenuItem BackMenuItem;
		private MenuItem UploadToMellazoMenuItem;
		private TextBox PhotoCaptionTextBox;
		private InputPanel PhotoCaptionInputPanel;
		private Label PhotoInfoLabel;
		public int m_iPrivacy;
		public double m_dLatitude;
		public double m_dLongitude;
		/// <summary>
		/// Last fix that GpsUpdateData saw with both latitude and longitude valid;
		/// ManualGeotaggingMenuItem_Click treats 0,0 here as "no fix yet".
		/// </summary>
		public double m_dLastValidLatitude;
		public double m_dLastValidLongitude;
		/// <summary>
		/// Running total that UploadToMellazoMenuItem_Click adds each finished upload dialog's byte
		/// count to.
		/// </summary>
		public double m_dBytesTransferred;
		public string m_tUserName = "";
		public string m_tPassword = "";
		public string m_tUploadUrl = "";
		public string m_tFileName = "";
		public string m_tCaption = "";
		public string m_tPhotoStoragePath = "";
		public Gps m_tGps;
		private GpsDeviceState m_tDeviceState;
		private GpsPosition m_tPosition;
		private EventHandler m_tEventHandler;
		private DeviceStateChangedEventHandler m_tDeviceStateHandler;
		private LocationChangedEventHandler m_tLocationHandler;
		private SolidBrush m_tBackgroundBrush;
		private bool m_bEditCaptionMode;
		/// <summary>
		/// Photo already scaled to the space between the labels; null means PhotoForm_Paint must
		/// build it again.
		/// </summary>
		private Bitmap m_tOffscreenBitmap;
		private int m_iPhotoWidth;
		private int m_iPhotoHeight;
		private int m_iPhotoSize;
		public bool m_bPromptBillableEvents = true;
		/// <summary>
		/// Last text written to the status bar, so GpsUpdateData sets the bar only when the text
		/// changes.
		/// </summary>
		private string m_tLastGpsStatusText = "";
		/// <summary>
		/// While false, PhotoForm_Resize does nothing; the caption-edit handlers clear it while
		/// they swap menus, controls and the input panel.
		/// </summary>
		private bool m_bAllowResize = true;

		public PhotoForm() {
			InitializeComponent();
		}

		/// <summary>
		/// Fills the menu texts from resources, loads the photo named by m_tFileName and subscribes
		/// to the GPS events that PhotoForm_Closed later removes.
		/// </summary>
		private void PhotoForm_Load(object sender, EventArgs e) {
			PhotoMenuItem.Text = Properties.Text.STR_mellazoMenuMenu;
			BackMenuItem.Text = Properties.Text.STR_mellazoMenuOk;
			string tPrivacy = "";
			// Only the privacy levels 0, 500, 800 and 1000 have a label; any other value leaves
			// empty parentheses in the upload menu text.
			switch (m_iPrivacy) {
			case 0:
				tPrivacy = Properties.Text.STR_mellazoUploadPrivacyView_2;
				break;
			case 500:
				tPrivacy = Properties.Text.STR_mellazoUploadPrivacyView_4;
				break;
			case 800:
				tPrivacy = Properties.Text.STR_mellazoUploadPrivacyView_6;
				break;
			case 1000:
				tPrivacy = Properties.Text.STR_mellazoUploadPrivacyView_8;
				break;
			}
			UploadToMellazoMenuItem.Text = Properties.Text.STR_mellazoCurrentPhotoView_5 + " (" +
				tPrivacy + ")";
			EnterCommentMenuItem.Text = Properties.Text.STR_mellazoCurrentPhotoView_8 + "...";
			ManualGeotaggingMenuItem.Text =
				Properties.Text.STR_mellazoCurrentPhotoView_2 + "...";
			SelectPhotoMenuItem.Text = Properties.Text.STR_mellazoMainView_3 + "...";
			if (m_tGps.Opened) {
				GpsStatusBar.Text = Properties.Text.STR_mellazoRes_waiting_coordinates;
			} else {
				GpsStatusBar.Text = Properties.Text.STR_locRes_no_gps_coordinates_at_all;
			}
			LoadPhoto(m_tFileName);
			m_tBackgroundBrush = new SolidBrush(BackColor);
			m_tEventHandler = new EventHandler(GpsUpdateData);
			m_tDeviceStateHandler = new DeviceStateChangedEventHandler(GpsStateChanged);
			m_tGps.DeviceStateChanged += m_tDeviceStateHandler;
			m_tLocationHandler =
				new LocationChangedEventHandler(LocationChanged);
			m_tGps.LocationChanged += m_tLocationHandler;
		}

		/// <summary>
		/// Unsubscribes from m_tGps because the caller owns that object and could keep raising
		/// events to a closed form.
		/// </summary>
		private void PhotoForm_Closed(object sender, EventArgs e) {
			m_tGps.DeviceStateChanged -= m_tDeviceStateHandler;
			m_tGps.LocationChanged -= m_tLocationHandler;
			if (m_tBackgroundBrush != null) {
				m_tBackgroundBrush.Dispose();
			}
			if (m_tOffscreenBitmap != null) {
				m_tOffscreenBitmap.Dispose();
			}
		}

		/// <summary>
		/// A byte array is decoded as ASCII and cut at its first null character, unless that null
		/// is at index 0; any other value is converted with ToString and all its nulls are removed.
		/// </summary>
		private string GetExifValue(ImageProperty tProperty) {
			if (tProperty.GetValue().GetType() == typeof(byte[])) {
				string tDest = Encoding.ASCII.GetString(
					(byte[])tProperty.GetValue());
				if (tDest.IndexOf('\0') > 0) {
					return tDest.Substring(0, tDest.IndexOf('\0'));
				} else {
					return tDest;
				}
			} else {
				return tProperty.GetValue().ToString().Replace("\0", "");
			}
		}

		/// <summary>
		/// Parses three numerator/denominator pairs (degrees, minutes, seconds), where '/' ends a
		/// numerator and a space ends a denominator. Only the digits 0 to 9 are added up and every
		/// other character is skipped, so "12.5/1" reads as 125. A pair whose denominator is zero
		/// or missing adds nothing. Example: "48/1 8/1 15/1" with "N" gives 48 + 8/60 + 15/3600 =
		/// 48.1375, and with "S" it gives -48.1375. An empty direction string throws on
		/// tDirection[0].
		/// </summary>
		private double ConvertPosition(string tPosition, string tDirection) {
			double dPosition = 0;
			double dDegrees = 0;
			double dMinutes = 0;
			double dSeconds = 0;
			int iLength = tPosition.Length;
			int i = 0;
			double dNumerator = 0;
			double dDenominator = 0;
			for (; i < iLength && tPosition[i] != '/'; i++) {
				if (tPosition[i] >= '0' && tPosition[i] <= '9') {
					dNumerator *= 10;
					dNumerator += (tPosition[i] - '0');
				}
			}
			i++;
			for (; i < iLength && tPosition[i] != ' '; i++) {
				if (tPosition[i] >= '0' && tPosition[i] <= '9') {
					dDenominator *= 10;
					dDenominator += (tPosition[i] - '0');
				}
			}
			if (dDenominator != 0) {
				dDegrees = (dNumerator / dDenominator);
			}
			dNumerator = 0;
			// The index now points at the space that ended the last denominator; that space is not
			// a digit, so this loop passes over it.
			for (; i < iLength && tPosition[i] != '/'; i++) {
				if (tPosition[i] >= '0' && tPosition[i] <= '9') {
					dNumerator *= 10;
					dNumerator += (tPosition[i] - '0');
				}
			}
			i++;
			dDenominator = 0;
			for (; i < iLength && tPosition[i] != ' '; i++) {
				if (tPosition[i] >= '0' && tPosition[i] <= '9') {
					dDenominator *= 10;
					dDenominator += (tPosition[i] - '0');
				}
			}
			if (dDenominator != 0) {
				dMinutes = (dNumerator / dDenominator);
			}
			dNumerator = 0;
			for (; i < iLength && tPosition[i] != '/'; i++) {
				if (tPosition[i] >= '0' && tPosition[i] <= '9') {
					dNumerator *= 10;
					dNumerator += (tPosition[i] - '0');
				}
			}
			i++;
			dDenominator = 0;
			for (; i < iLength && tPosition[i] != ' '; i++) {
				if (tPosition[i] >= '0' && tPosition[i] <= '9') {
					dDenominator *= 10;
					dDenominator += (tPosition[i] - '0');
				}
			}
			if (dDenominator != 0) {
				dSeconds = (dNumerator / dDenominator);
			}
			dPosition = dDegrees + dMinutes / 60 + dSeconds / 3600;
			// Only the first character of the reference is checked, so southern and western values
			// come out negative.
			if (tDirection[0] == 'S' || tDirection[0] == 'W') {
				dPosition = -dPosition;
			}
			return dPosition;
		}

		/// <summary>
		/// Writes the current coordinates and caption into m_tFileName's EXIF data, so the caller
		/// must catch any exception. Coordinates are written only when latitude and longitude are
		/// both non-zero; a caption is written only when it is not empty.
		/// </summary>
		private void WriteExifInfo() {
			Exif tExif = new Exif(m_tFileName);

			if (m_dLatitude != 0 && m_dLongitude != 0) {
				// The whole GPS directory is cleared before the new tags are added, so no older
				// GPS tags stay behind.
				tExif.ClearIfd(IfdType.GPS_IFD);
				tExif.AddTag(IfdType.IFD0, TagId.GPSIFD, TagType.LONG,
					new byte[4]);
				tExif.AddTag(IfdType.GPS_IFD, TagId.GPSVersionID, 
					TagType.BYTE, new byte[] {2, 2, 0, 0});
	
				// Splits the absolute value into whole degrees, whole minutes and seconds in
				// thousandths, written as rationals over 1, 1 and 1000. Example: 10.25 gives 10,
				// (uint)615 % 60 = 15, and 36900000 % 60000 = 0.
				uint uiDegrees = (uint)Math.Abs(m_dLatitude);
				uint uiMinutes = (uint)(Math.Abs(m_dLatitude) * 60) % 60;
				uint uiSeconds = ((uint)(Math.Abs(m_dLatitude) * 3600 * 1000))
					% 60000;
				tExif.AddTag(IfdType.GPS_IFD, TagId.GPSLatitude, 
					TagType.RATIONAL, tExif.ConvertToRational(
						uiDegrees, 1, uiMinutes, 1, uiSeconds, 1000));
				tExif.AddTag(IfdType.GPS_IFD, TagId.GPSLatitudeRef, 
					TagType.ASCII, (m_dLatitude < 0) 
					? tExif.ConvertToAscii("S") 
					: tExif.ConvertToAscii("N"));
				
				uiDegrees = (uint)Math.Abs(m_dLongitude);
				uiMinutes = (uint)(Math.Abs(m_dLongitude) * 60) % 60;
				uiSeconds = ((uint)(Math.Abs(m_dLongitude) * 3600 * 1000)) % 60000;
				tExif.AddTag(IfdType.GPS_IFD, TagId.GPSLongitude, 
					TagType.RATIONAL, tExif.ConvertToRational(
						uiDegrees, 1, uiMinutes, 1, uiSeconds, 1000));
				tExif.AddTag(IfdType.GPS_IFD, TagId.GPSLongitudeRef, 
					TagType.ASCII, (m_dLongitude < 0) 
					? tExif.ConvertToAscii("W") 
					: tExif.ConvertToAscii("E"));
			}
			// The caption goes into two places: ImageDescription in IFD0 as ASCII, and UserComment
			// in the EXIF directory through ConvertToUnicode; ReadExifInfo prefers the second.
			if (m_tCaption.Length > 0) {
				tExif.AddTag(IfdType.IFD0, 
					TagId.ImageDescription, TagType.ASCII, 
					tExif.ConvertToAscii(m_tCaption));
				tExif.AddTag(IfdType.IFD0, TagId.ExifIFD, 
					TagType.LONG, new byte[4]);
				tExif.AddTag(IfdType.EXIF_IFD, 
					TagId.UserComment, TagType.UNDEFINED, 
					tExif.ConvertToUnicode(m_tCaption));
			}
			tExif.WriteFile(null);
		}

		/// <summary>
		/// Sets m_dLatitude and m_dLongitude only when latitude and longitude tags are both
		/// present, and sets m_tCaption only from the tags it finds. LoadPhoto resets these fields
		/// before calling it.
		/// </summary>
		private void ReadExifInfo(string tFileName) {
			string tLatitude = "";
			string tLatitudeRef = "";
			string tLongitude = "";
			string tLongitudeRef = "";

			Exif tExif = new Exif(tFileName);
			foreach (Tag tTag in tExif.m_tIfdList[(int)IfdType.GPS_IFD].m_tTags) {
				switch (tTag.m_tId) {
				case TagId.GPSLatitude:
					tLatitude = tTag.ValueString;
					break;
				case TagId.GPSLatitudeRef:
					tLatitudeRef = tTag.ValueString;
					break;
				case TagId.GPSLongitude:
					tLongitude = tTag.ValueString;
					break;
				case TagId.GPSLongitudeRef:
					tLongitudeRef = tTag.ValueString;
					break;
				default:
					break;
				}
			}
			if (tLatitude.Length > 0 && tLongitude.Length > 0) {
				m_dLatitude = ConvertPosition(tLatitude, tLatitudeRef);
				m_dLongitude = ConvertPosition(tLongitude, tLongitudeRef);
			}
			Tag tTag2 = tExif.GetTag(IfdType.IFD0, TagId.ImageDescription);
			if (tTag2 != null) {
				m_tCaption = tTag2.ValueString;
			}
			tTag2 = tExif.GetTag(IfdType.EXIF_IFD, TagId.UserComment);
			// A UserComment that begins with the 8-byte EXIF code "UNICODE\0" is decoded as UTF-16
			// from byte 8 onward, and it replaces the ImageDescription caption read above.
			if (tTag2 != null && tTag2.m_tValue.Length >= 8 && tTag2.m_tValue[ 0] == 'U' && 
				tTag2.m_tValue[ 1] == 'N' && tTag2.m_tValue[ 2] == 'I' && 
				tTag2.m_tValue[ 3] == 'C' && tTag2.m_tValue[ 4] == 'O' && 
				tTag2.m_tValue[ 5] == 'D' && tTag2.m_tValue[ 6] == 'E' && 
				tTag2.m_tValue[ 7] == 0) {
				m_tCaption = System.Text.Encoding.Unicode.GetString(
					tTag2.m_tValue, 8, tTag2.SizeInBytes - 8);
			}
		}

		/// <summary>
		/// Each value has a fixed order of sources. For coordinates and caption, EXIF comes first,
		/// then the ".loc" file; a caption still empty after both becomes the file name. A null or
		/// empty name only stores the name and returns, which leaves the earlier labels and the
		/// cached picture as they were.
		/// </summary>
		private void LoadPhoto(string tFileName) {
			m_tFileName = tFileName;
			if (tFileName == null || tFileName == "") {
				return;
			}
			CultureInfo tCulture = new CultureInfo("en-us");
			if (m_tOffscreenBitmap != null) {
				m_tOffscreenBitmap.Dispose();
				m_tOffscreenBitmap = null;
			}
			PhotoCaptionLabel.Text = Properties.Text.STR_mellazoCurrentPhotoView_6;
			PhotoLocationLabel.Text = Properties.Text.STR_mellazoCurrentPhotoView_7;
			m_iPhotoWidth = 0;
			m_iPhotoHeight = 0;
			m_iPhotoSize = 0;
			FileStream tFile = null;
			try {
				// The image is decoded only to read its width and height. If that fails, a message
				// is shown and the width stays 0, so PhotoForm_Paint draws no photo.
				tFile = new FileStream(m_tFileName, FileMode.Open);
				IStream tStream = new OpenNETCF.Drawing.Imaging.StreamOnFile(tFile);
				IImagingFactory tFactory = new OpenNETCF.Drawing.Imaging.ImagingFactoryClass();
				IImage tImage;
				tFactory.CreateImageFromStream(tStream, out tImage);
				ImageInfo tInfo;
				tImage.GetImageInfo(out tInfo);
				m_iPhotoWidth = (int)tInfo.Width;
				m_iPhotoHeight = (int)tInfo.Height;
				m_iPhotoSize = (int)(new FileInfo(m_tFileName).Length);
				tFile.Close();
			}
			catch (Exception ex) {
				if (tFile != null) {
					tFile.Close();
				}
				MessageBox.Show(ex.Message);
			}
			// Cleared before ReadExifInfo, because that method sets these fields only when it
			// finds the matching tags.
			m_dLatitude = 0;
			m_dLongitude = 0;
			m_tCaption = "";
			try {
				ReadExifInfo(tFileName);
			}
			catch (Exception ex) {
				MessageBox.Show(ex.Message);
			}
			try {
				// The ".loc" file next to the photo holds latitude, longitude and a text line,
				// with the numbers parsed in en-us format. It fills coordinates only when EXIF
				// gave 0,0, and the caption only when EXIF gave none.
				tFile = new FileStream(m_tFileName + ".loc", 
					FileMode.Open);
				StreamReader tReader = new StreamReader(tFile);
				double dLatitude = Double.Parse(tReader.ReadLine(), tCulture);
				double dLongitude = Double.Parse(tReader.ReadLine(), tCulture);
				string tTextualRepresentation = tReader.ReadLine();
				tReader.Close();
				tFile.Close();
				if (m_dLatitude == 0 && m_dLongitude == 0) {
					m_dLatitude = dLatitude;
					m_dLongitude = dLongitude;
				}
				if (m_tCaption.Length == 0) {
					m_tCaption = tTextualRepresentation;
				}
			}
			catch {
				// "File not found" and a malformed file are ignored here; a file
				// that was opened is closed.
				if (tFile != null) {
					tFile.Close();
				}
			}
			if (m_tCaption.Length == 0) {
				m_tCaption = Path.GetFileName(tFileName);
			}
			if (m_tCaption != "") {
				PhotoCaptionLabel.Text = m_tCaption;
			}
			PhotoCaptionTextBox.Text = m_tCaption;
			// A location is shown when either coordinate is non-zero; otherwise the "no
			// coordinate" label text set above stays.
			if (m_dLatitude != 0 || m_dLongitude != 0) {
				PhotoLocationLabel.Text =
					m_dLatitude.ToString("0.00000", tCulture) +
					", " + m_dLongitude.ToString("0.00000", tCulture);
			}
			// File size is shown in whole KiB by integer division; for example 1600 x 1200 with
			// 524288 bytes shows "1600 x 1200, 512 KiB".
			PhotoInfoLabel.Text = m_iPhotoWidth + " x " + m_iPhotoHeight + ", " +
				(m_iPhotoSize / 1024).ToString("###,###") + " KiB";
			// m_tOffscreenBitmap was disposed above, so this repaint builds the picture again from
			// the new file.
			Invalidate();
		}

		/// <summary>
		/// GPS events can arrive on another thread, so Invoke runs GpsUpdateData on the form's
		/// thread, where controls may be changed.
		/// </summary>
		private void LocationChanged(object sender, LocationChangedEventArgs args) {
			m_tPosition = args.Position;
			Invoke(m_tEventHandler);
		}

		private void GpsStateChanged(object sender, DeviceStateChangedEventArgs args) {
			m_tDeviceState = args.DeviceState;
			Invoke(m_tEventHandler);
		}

		/// <summary>
		/// Reads the newest position itself with GetPosition instead of using the value stored by
		/// the event, and keeps it as the last valid fix only when both latitude and longitude are
		/// valid.
		/// </summary>
		private void GpsUpdateData(object sender, EventArgs args) {
			string tPositionText = Properties.Text.STR_mellazoRes_gps_activated;
			m_tPosition = m_tGps.GetPosition(TimeSpan.Zero);

			if (m_tPosition != null && m_tPosition.LatitudeValid &&
				m_tPosition.LongitudeValid) {
				CultureInfo tCulture = new CultureInfo("en-us");
				tPositionText = tPositionText + " (" +
					m_tPosition.dblLatitude.ToString("0.00000", tCulture) +
					", " + m_tPosition.dblLongitude.ToString("0.00000", tCulture) +
					")";
				m_dLastValidLatitude = m_tPosition.dblLatitude;
				m_dLastValidLongitude = m_tPosition.dblLongitude;
			} else {
				tPositionText = Properties.Text.STR_mellazoRes_waiting_coordinates;
			}
			if (tPositionText != m_tLastGpsStatusText) {
				GpsStatusBar.Text = m_tLastGpsStatusText = tPositionText;
			}
		}

		private void BackMenuItem_Click(object sender, EventArgs e) {
			Close();
		}

		/// <summary>
		/// After the optional cost prompt, copies the account, photo, privacy, coordinates and
		/// caption into a modal UploadForm centred on the screen's working area, then adds its byte
		/// count to m_dBytesTransferred before disposing it.
		/// </summary>
		private void UploadToMellazoMenuItem_Click(object sender, EventArgs e) {
			DialogResult tDialogResult;
			if (m_bPromptBillableEvents) {
				tDialogResult = MessageBox.Show(
					Properties.Text.STR_mellazoRes_billable_event_internet, "mellazo GPS Photo",
					MessageBoxButtons.YesNo, MessageBoxIcon.Question,
					MessageBoxDefaultButton.Button1);
				if (tDialogResult == DialogResult.No) {
					return;
				}
			}
			UploadForm tForm = new UploadForm();
			tForm.m_tUserName = m_tUserName;
			tForm.m_tPassword = m_tPassword;
			tForm.m_tUploadUrl = m_tUploadUrl;
			tForm.m_tFileName = m_tFileName;
			tForm.m_iPrivacy = m_iPrivacy;
			tForm.m_dLatitude = m_dLatitude;
			tForm.m_dLongitude = m_dLongitude;
			tForm.m_tCaption = m_tCaption;
			tForm.Left = (Screen.PrimaryScreen.WorkingArea.Width - tForm.Width) / 2;
			tForm.Top = (Screen.PrimaryScreen.WorkingArea.Height - tForm.Height) / 2;
			tForm.ShowDialog();
			m_dBytesTransferred += tForm.m_dBytesTransferred;
			tForm.Dispose();
		}

		/// <summary>
		/// Switches to caption editing: the caption menu replaces the main menu, and the text box
		/// replaces the label. m_bEditCaptionMode is set before the input panel is enabled so that
		/// PhotoCaptionInputPanel_EnabledChanged sees edit mode and returns.
		/// </summary>
		private void EnterCommentMenuItem_Click(object sender, EventArgs e) {
			if (m_bEditCaptionMode) {
				// should never happen
				return;
			}
			m_bEditCaptionMode = true;
			m_bAllowResize = false;
			Menu = CaptionMenu;
			PhotoCaptionLabel.Visible = false;
			PhotoCaptionTextBox.Visible = true;
			PhotoCaptionTextBox.Focus();
			PhotoCaptionTextBox.SelectAll();
			PhotoCaptionInputPanel.Enabled = true;
			m_bAllowResize = true;
		}

		private void ManualGeotaggingMenuItem_Click(object sender, EventArgs e) {
			CultureInfo tCulture = new CultureInfo("en-us");
			// 0,0 is the initial value of the last valid fix and is taken to mean that no fix has
			// been received.
			if (m_dLastValidLatitude == 0.0 && m_dLastValidLongitude == 0.0) {
				MessageBox.Show(
					Properties.Text.STR_locRes_no_gps_coordinates_at_all, "mellazo GPS Photo",
					MessageBoxButtons.OK, MessageBoxIcon.Exclamation,
					MessageBoxDefaultButton.Button1);
				return;
			}
			DialogResult tDialogResult = MessageBox.Show(
				Properties.Text.STR_locRes_use_last_known_position + " (" +
				m_dLastValidLatitude.ToString("0.00000", tCulture) + ", " + 
				m_dLastValidLongitude.ToString("0.00000", tCulture) + ")",
				"mellazo GPS Photo", MessageBoxButtons.OKCancel,
				MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
			if (tDialogResult == DialogResult.Cancel) {
				return;
			}
			// The in-memory coordinates change even when the write below fails; only the label
			// update depends on success.
			m_dLatitude = m_dLastValidLatitude;
			m_dLongitude = m_dLastValidLongitude;
			try {
				WriteExifInfo();
				PhotoLocationLabel.Text =
					m_dLatitude.ToString("0.00000", tCulture) + ", " + 
					m_dLongitude.ToString("0.00000", tCulture);
			}
			catch {
				MessageBox.Show(Properties.Text.STR_mellazoRes_could_not_save_mellazo_info,
					"mellazo GPS Photo");
			}
		}

		private void SelectPhotoMenuItem_Click(object sender, EventArgs e) {
			SelectPictureDialog tDialog = new SelectPictureDialog();
			if (m_tPhotoStoragePath != "") {
				tDialog.InitialDirectory = m_tPhotoStoragePath;
			}
			if (tDialog.ShowDialog() == DialogResult.OK &&
				tDialog.FileName.Length > 0) {
				// Remembers the folder so the next picture dialog opens there.
				m_tPhotoStoragePath = Path.GetDirectoryName(tDialog.FileName);
				LoadPhoto(tDialog.FileName);
			}
		}

		/// <summary>
		/// Disposes the cached picture so that Paint rebuilds it at the new size. It keeps the
		/// caption at the top and stacks the location and info labels just above the status bar;
		/// for example, height 268 with a 20-pixel bar and 21-pixel labels puts location at 206 and
		/// info at 227.
		/// </summary>
		private void PhotoForm_Resize(object sender, EventArgs e) {
			if (!m_bAllowResize) {
				return;
			}
			if (m_tOffscreenBitmap != null) {
				m_tOffscreenBitmap.Dispose();
				m_tOffscreenBitmap = null;
			}
			PhotoCaptionLabel.Top = 0;
			PhotoCaptionLabel.Width = Width;
			
			PhotoCaptionTextBox.Top = 0;
			PhotoCaptionTextBox.Width = Width;

			PhotoLocationLabel.Top = Height - GpsStatusBar.Height -
				PhotoInfoLabel.Height - PhotoLocationLabel.Height;
			PhotoLocationLabel.Width = Width;
			
			PhotoInfoLabel.Top = Height - GpsStatusBar.Height -
				PhotoInfoLabel.Height;
			PhotoInfoLabel.Width = Width;
		}

		/// <summary>
		/// Builds the cached picture once and then only copies it below the caption label. The
		/// photo area is the form height minus the caption, location, info and status bar heights.
		/// Example: 268 - 21 - 21 - 21 - 20 = 185, so a 240 x 185 area and a 1600 x 1200 photo
		/// (aspect 1.33, above the area's 1.30) give width 240 and height 180, centred with top
		/// (185 - 180) / 2 = 2.
		/// </summary>
		private void PhotoForm_Paint(object sender, PaintEventArgs e) {
			if (m_iPhotoWidth == 0) {
				return;
			}
			if (m_tOffscreenBitmap == null) {
				int iHeight = Height - PhotoCaptionLabel.Height - 
					PhotoLocationLabel.Height - PhotoInfoLabel.Height - 
					GpsStatusBar.Height;
				m_tOffscreenBitmap = new Bitmap(Width, iHeight);
				Graphics tGraphics = Graphics.FromImage(m_tOffscreenBitmap);
				// The background is painted first so the bars around a letterboxed photo match the
				// form colour.
				tGraphics.FillRectangle(m_tBackgroundBrush, 0, 0, Width, Height);
				IntPtr hDc = tGraphics.GetHdc();
				int nDestinationLeft;
				int nDestinationTop;
				int nDestinationRight;
				int nDestinationBottom;
				int nDestinationWidth;
				int nDestinationHeight;
				double dScreenAspect = (double)Width / iHeight;
				double dPhotoAspect = (double)m_iPhotoWidth / m_iPhotoHeight;
				if (dPhotoAspect >= dScreenAspect) {
					nDestinationWidth = Width;
					nDestinationHeight = (int)(Width / dPhotoAspect);
					nDestinationLeft = 0;
					nDestinationTop = (iHeight - nDestinationHeight) / 2;
					nDestinationRight = Width;
					nDestinationBottom = nDestinationTop + nDestinationHeight;
				} else {
					nDestinationWidth = (int)(iHeight * dPhotoAspect);
					nDestinationHeight = iHeight;
					nDestinationLeft = (Width - nDestinationWidth) / 2;
					nDestinationTop = 0;
					nDestinationRight = nDestinationLeft + nDestinationWidth;
					nDestinationBottom = iHeight;
				}
				Rectangle tDestinationArea = new Rectangle(nDestinationLeft, 
					nDestinationTop, nDestinationRight - nDestinationLeft,
					nDestinationBottom - nDestinationTop);
				FileStream tFile = null;
				try {
					tFile = new FileStream(m_tFileName, FileMode.Open);
					IStream tStream = new OpenNETCF.Drawing.Imaging.StreamOnFile(tFile);
					ImagingFactory tFactory = new OpenNETCF.Drawing.Imaging.ImagingFactoryClass();
					IImage tImage;
					IImage tThumbnail;
					tFactory.CreateImageFromStream(tStream, out tImage);
					// The imaging library scales the image to the target size as a thumbnail,
					// which is then drawn into the bitmap's device context.
					tImage.GetThumbnail((uint)nDestinationWidth, 
						(uint)nDestinationHeight, out tThumbnail);
					tThumbnail.Draw(hDc, new OpenNETCF.Drawing.Imaging.RECT(tDestinationArea), null);
				}
				finally {
					// The device context is released before the Graphics object is disposed, and
					// this runs even when decoding fails.
					tGraphics.ReleaseHdc(hDc);
					tGraphics.Dispose();
					if (tFile != null) {
						tFile.Close();
					}
				}
			}
			e.Graphics.DrawImage(m_tOffscreenBitmap, 0, 
				PhotoCaptionLabel.Height);
		}

		/// <summary>
		/// Stores the edited caption and writes it to EXIF. The label changes only if the write
		/// succeeds, but m_tCaption keeps the new text either way. The input panel is disabled
		/// while m_bEditCaptionMode is still true, so its EnabledChanged handler returns without
		/// reentering edit mode.
		/// </summary>
		private void OkMenuItem_Click(object sender, EventArgs e) {
			if (!m_bEditCaptionMode) {
				return;
			}
			m_bAllowResize = false;
			m_tCaption = PhotoCaptionTextBox.Text;
			try {
				WriteExifInfo();
				PhotoCaptionLabel.Text = m_tCaption;
			}
			catch {
				MessageBox.Show(Properties.Text.STR_mellazoRes_could_not_save_mellazo_info,
					"mellazo GPS Photo");
			}

			Menu = PhotoMenu;
			PhotoCaptionInputPanel.Enabled = false;
			PhotoCaptionLabel.Visible = true;
			PhotoCaptionTextBox.Visible = false;
			m_bAllowResize = true;
			m_bEditCaptionMode = false;
		}

		private void CancelMenuItem_Click(object sender, EventArgs e) {
			if (!m_bEditCaptionMode) {
				return;
			}
			m_bAllowResize = false;
			// Restores the text box from m_tCaption, so the next edit starts from the saved
			// caption.
			PhotoCaptionTextBox.Text = m_tCaption;
			Menu = PhotoMenu;
			PhotoCaptionInputPanel.Enabled = false;
			PhotoCaptionLabel.Visible = true;
			PhotoCaptionTextBox.Visible = false;
			m_bAllowResize = true;
			m_bEditCaptionMode = false;
		}

		/// <summary>
		/// Starts caption editing when the input panel is turned on outside edit mode. Unlike
		/// EnterCommentMenuItem_Click, it leaves the panel as the user set it.
		/// </summary>
		private void PhotoCaptionInputPanel_EnabledChanged(object sender,
			EventArgs e) {
			if (m_bEditCaptionMode) {
				return;
			}
			m_bAllowResize = false;
			Menu = CaptionMenu;
			PhotoCaptionLabel.Visible = false;
			PhotoCaptionTextBox.Visible = true;
			PhotoCaptionTextBox.Focus();
			PhotoCaptionTextBox.SelectAll();
			m_bAllowResize = true;
			m_bEditCaptionMode = true;
		}

		private void PhotoForm_KeyUp(object sender, KeyEventArgs e) {
		}

		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the 240 x 268 layout and wires every event handler; the English menu texts set
		/// here are replaced with resource strings in PhotoForm_Load.
		/// </summary>
		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager tResources =
				new System.ComponentModel.ComponentResourceManager(typeof(PhotoForm));
			PhotoMenu = new MainMenu();
			BackMenuItem = new MenuItem();
			PhotoMenuItem = new MenuItem();
			UploadToMellazoMenuItem = new MenuItem();
			EnterCommentMenuItem = new MenuItem();
			ManualGeotaggingMenuItem = new MenuItem();
			SelectPhotoMenuItem = new MenuItem();
			PhotoCaptionLabel = new Label();
			PhotoLocationLabel = new Label();
			CaptionMenu = new MainMenu();
			OkMenuItem = new MenuItem();
			CancelMenuItem = new MenuItem();
			GpsStatusBar = new StatusBar();
			PhotoCaptionTextBox = new TextBox();
			PhotoCaptionInputPanel = new InputPanel();
			PhotoInfoLabel = new Label();
			SuspendLayout();

			PhotoMenu.MenuItems.Add(BackMenuItem);
			PhotoMenu.MenuItems.Add(PhotoMenuItem);

			BackMenuItem.Text = "Back";
			BackMenuItem.Click += new EventHandler(BackMenuItem_Click);

			PhotoMenuItem.MenuItems.Add(UploadToMellazoMenuItem);
			PhotoMenuItem.MenuItems.Add(EnterCommentMenuItem);
			PhotoMenuItem.MenuItems.Add(ManualGeotaggingMenuItem);
			PhotoMenuItem.MenuItems.Add(SelectPhotoMenuItem);
			PhotoMenuItem.Text = "Menu";

			UploadToMellazoMenuItem.Text = "Upload to mellazo";
			UploadToMellazoMenuItem.Click += new EventHandler(UploadToMellazoMenuItem_Click);

			EnterCommentMenuItem.Text = "Enter comment...";
			EnterCommentMenuItem.Click += new EventHandler(EnterCommentMenuItem_Click);

			ManualGeotaggingMenuItem.Text = "Manual geotagging...";
			ManualGeotaggingMenuItem.Click += new EventHandler(ManualGeotaggingMenuItem_Click);

			SelectPhotoMenuItem.Text = "Select photo...";
			SelectPhotoMenuItem.Click += new EventHandler(SelectPhotoMenuItem_Click);

			PhotoCaptionLabel.Location = new Point(0, 0);
			PhotoCaptionLabel.Name = "PhotoCaptionLabel";
			PhotoCaptionLabel.Size = new Size(240, 21);
			PhotoCaptionLabel.Text = "No comment entered yet";
			PhotoCaptionLabel.TextAlign = ContentAlignment.TopCenter;

			PhotoLocationLabel.Location = new Point(0, 48);
			PhotoLocationLabel.Name = "PhotoLocationLabel";
			PhotoLocationLabel.Size = new Size(240, 21);
			PhotoLocationLabel.Text = "No coordinate set";
			PhotoLocationLabel.TextAlign = ContentAlignment.TopCenter;

			CaptionMenu.MenuItems.Add(OkMenuItem);
			CaptionMenu.MenuItems.Add(CancelMenuItem);

			OkMenuItem.Text = "OK";
			OkMenuItem.Click += new EventHandler(OkMenuItem_Click);

			CancelMenuItem.Text = "Cancel";
			CancelMenuItem.Click += new EventHandler(CancelMenuItem_Click);

			GpsStatusBar.Font = new Font("Tahoma", 8F, FontStyle.Regular);
			GpsStatusBar.Location = new Point(0, 248);
			GpsStatusBar.Name = "GpsStatusBar";
			GpsStatusBar.Size = new Size(240, 20);

			PhotoCaptionTextBox.Location = new Point(0, 24);
			PhotoCaptionTextBox.MaxLength = 200;
			PhotoCaptionTextBox.Name = "PhotoCaptionTextBox";
			PhotoCaptionTextBox.Size = new Size(240, 21);
			PhotoCaptionTextBox.TabIndex = 3;
			PhotoCaptionTextBox.Visible = false;

			PhotoCaptionInputPanel.EnabledChanged += new EventHandler(PhotoCaptionInputPanel_EnabledChanged);

			PhotoInfoLabel.Location = new Point(0, 69);
			PhotoInfoLabel.Name = "PhotoInfoLabel";
			PhotoInfoLabel.Size = new Size(240, 21);
			PhotoInfoLabel.Text = "1024 x 768, 200 KiB";
			PhotoInfoLabel.TextAlign = ContentAlignment.TopCenter;

			AutoScaleDimensions = new SizeF(96F, 96F);
			AutoScaleMode = AutoScaleMode.Dpi;
			ClientSize = new Size(240, 268);
			Controls.Add(PhotoInfoLabel);
			Controls.Add(PhotoCaptionTextBox);
			Controls.Add(GpsStatusBar);
			Controls.Add(PhotoLocationLabel);
			Controls.Add(PhotoCaptionLabel);
			Icon = (System.Drawing.Icon)tResources.GetObject("$this.Icon");
			Menu = PhotoMenu;
			Name = "PhotoForm";
			Text = "mellazo GPS Photo";
			Paint += new PaintEventHandler(PhotoForm_Paint);
			Closed += new EventHandler(PhotoForm_Closed);
			Resize += new EventHandler(PhotoForm_Resize);
			KeyUp += new KeyEventHandler(PhotoForm_KeyUp);
			Load += new EventHandler(PhotoForm_Load);
			ResumeLayout(false);
		}
	}
}
