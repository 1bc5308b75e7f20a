/*
 * Drives the photo screen in this process under Ui.Run, which gives each test its own UI thread
 * and answers modal forms from a queue of handlers. A test writes a JPEG into a per-process
 * temporary folder and sets the GPS fix file and registry settings. OnPhotoScreen then opens the
 * main window and queues two handlers before clicking Select photo: the first picks the file in
 * the picker, the second receives the photo screen and runs the test's checks while it is open.
 * Message box texts collect in Ui.m_tMessages and are checked after the screen has closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CaldaRa.Tests
{
	public class PhotoFormTests
	{
		private static readonly string m_tFolder = Path.Combine(Ui.m_tFolder, "photos");

		/// <summary>Opens the photo through Select photo of the main window and runs tOnScreen on the photo screen.</summary>
		private static void OnPhotoScreen(string tFileName, Action<PhotoForm> tOnScreen)
		{
			MainForm tMainForm = Ui.StartMain();
			// The handlers must be queued before the click, because the click returns only after
			// the modal forms it opens have closed: the picker comes first, then the photo screen.
			Ui.Answer(Ui.Pick(tFileName, new List<string>()), tForm =>
			{
				PhotoForm tPhotoForm = (PhotoForm)tForm;
				tOnScreen(tPhotoForm);
				// A test that closes the screen itself, as with Back, leaves it hidden; otherwise
				// closing it here ends its modal loop so that the click below can return.
				if (tPhotoForm.Visible)
					tPhotoForm.Close();
			});
			Ui.Click(tMainForm, "SelectPhotoMenuItem");
			tMainForm.Close();
		}

		private static void AddCaptionAndPosition(string tFileName, string tCaption)
		{
			Exif tExif = new Exif(tFileName);
			tExif.AddTag(IfdType.IFD0, TagId.ImageDescription, TagType.ASCII, tExif.ConvertToAscii(tCaption));
			tExif.AddTag(IfdType.IFD0, TagId.GPSIFD, TagType.LONG, new byte[4]);
			// Degrees, minutes and seconds as rationals: 52/1, 31/1 and 12000/1000 give 52 + 31/60
			// + 12/3600 = 52.52, which the S reference makes negative.
			tExif.AddTag(IfdType.GPS_IFD, TagId.GPSLatitude, TagType.RATIONAL, tExif.ConvertToRational(52, 1, 31, 1, 12000, 1000));
			tExif.AddTag(IfdType.GPS_IFD, TagId.GPSLatitudeRef, TagType.ASCII, tExif.ConvertToAscii("S"));
			// 13/1, 24/1 and 36000/1000 give 13 + 24/60 + 36/3600 = 13.41, which the W reference
			// makes negative.
			tExif.AddTag(IfdType.GPS_IFD, TagId.GPSLongitude, TagType.RATIONAL, tExif.ConvertToRational(13, 1, 24, 1, 36000, 1000));
			tExif.AddTag(IfdType.GPS_IFD, TagId.GPSLongitudeRef, TagType.ASCII, tExif.ConvertToAscii("W"));
			tExif.WriteFile(null);
		}

		[Fact]
		public void ShowAPhotoWithItsCaptionPositionSizeAndGpsStatus()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				// With the fix "1.5 2.5" in the GPS file, the status bar is expected to settle on
				// both values shown with five decimals.
				Ui.SetFix("1.5 2.5");
				string tPhoto = Ui.MakeJpeg(Path.Combine(m_tFolder, "red.jpg"), 400, 100, Color.Red);
				AddCaptionAndPosition(tPhoto, "Harbour");
				OnPhotoScreen(tPhoto, tPhotoForm =>
				{
					Assert.Equal("Harbour", Ui.Text(tPhotoForm, "PhotoCaptionLabel"));
					Assert.Equal("-52.52000, -13.41000", Ui.Text(tPhotoForm, "PhotoLocationLabel"));
					// The size uses whole KiB from integer division, so a 3,000-byte file would
					// show 2 KiB.
					Assert.Equal("400 x 100, " + new FileInfo(tPhoto).Length / 1024 + " KiB", Ui.Text(tPhotoForm, "PhotoInfoLabel"));
					// The status arrives asynchronously, so WaitFor pumps the message loop until
					// it matches or 20 seconds pass.
					Ui.WaitFor(() => Ui.Text(tPhotoForm, "GpsStatusBar") == "GPS activated (1.50000, 2.50000)");

					// drawn to fit: the full width, centred in the height between the labels
					tPhotoForm.Refresh();
					Bitmap tDrawn = Ui.Get<Bitmap>(tPhotoForm, "m_tOffscreenBitmap");
					Color tCentre = tDrawn.GetPixel(tDrawn.Width / 2, tDrawn.Height / 2);
					Assert.True(tCentre.R > 200 && tCentre.G < 60 && tCentre.B < 60, tCentre.ToString());
					// A 400 x 100 photo scaled to the full width leaves bands above and below it,
					// so a pixel one row from the top shows the form's background.
					Assert.Equal(tPhotoForm.BackColor.ToArgb(), tDrawn.GetPixel(tDrawn.Width / 2, 1).ToArgb());
				});
			});
		}

		[Fact]
		public void CaptionAndPositionFallBackToTheLocFileThenTheFileName()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				Ui.SetFix(null);
				string tPhoto = Ui.MakeJpeg(Path.Combine(m_tFolder, "plain.jpg"), 64, 48, Color.Green);
				// The .loc file beside the photo holds latitude, longitude and caption on three
				// lines, and it is used when the photo carries no EXIF caption or position.
				File.WriteAllText(tPhoto + ".loc", "47.25\n8.5\nLake shore\n");
				OnPhotoScreen(tPhoto, tPhotoForm =>
				{
					Assert.Equal("Lake shore", Ui.Text(tPhotoForm, "PhotoCaptionLabel"));
					Assert.Equal("47.25000, 8.50000", Ui.Text(tPhotoForm, "PhotoLocationLabel"));
					Ui.WaitFor(() => Ui.Text(tPhotoForm, "GpsStatusBar") == "GPS activated, waiting for coordinates...");
				});
				// Without the .loc file, the caption falls back to the file name and the position
				// to "No coordinate set".
				File.Delete(tPhoto + ".loc");
				OnPhotoScreen(tPhoto, tPhotoForm =>
				{
					Assert.Equal("plain.jpg", Ui.Text(tPhotoForm, "PhotoCaptionLabel"));
					Assert.Equal("No coordinate set", Ui.Text(tPhotoForm, "PhotoLocationLabel"));
				});
			});
		}

		[Fact]
		public void EnterCommentWritesTheCaptionOrCancelsIt()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				string tPhoto = Ui.MakeJpeg(Path.Combine(m_tFolder, "comment.jpg"), 64, 48, Color.Gray);
				OnPhotoScreen(tPhoto, tPhotoForm =>
				{
					TextBox tTextBox = Ui.Get<TextBox>(tPhotoForm, "PhotoCaptionTextBox");
					// Enter comment shows the text box and swaps the form's menu to CaptionMenu;
					// OK copies the text into the caption label and hides the box.
					Ui.Click(tPhotoForm, "EnterCommentMenuItem");
					Assert.True(tTextBox.Visible);
					Assert.Same(Ui.Get<MainMenu>(tPhotoForm, "CaptionMenu"), tPhotoForm.Menu);
					tTextBox.Text = "Café at noon";
					Ui.Click(tPhotoForm, "OkMenuItem");
					Assert.Equal("Café at noon", Ui.Text(tPhotoForm, "PhotoCaptionLabel"));
					Assert.False(tTextBox.Visible);

					Ui.Click(tPhotoForm, "EnterCommentMenuItem");
					tTextBox.Text = "Something else";
					// Cancel drops the edit: the box returns to the saved caption and PhotoMenu is
					// the menu again.
					Ui.Click(tPhotoForm, "CancelMenuItem");
					Assert.Equal("Café at noon", Ui.Text(tPhotoForm, "PhotoCaptionLabel"));
					Assert.Equal("Café at noon", tTextBox.Text);
					Assert.Same(Ui.Get<MainMenu>(tPhotoForm, "PhotoMenu"), tPhotoForm.Menu);
				});
				Exif tExif = new Exif(tPhoto);
				// The EXIF ASCII tag holds the é as '?', yet reopening the photo still shows the
				// full caption.
				Assert.Equal("Caf? at noon", tExif.GetTag(IfdType.IFD0, TagId.ImageDescription).ValueString);
				OnPhotoScreen(tPhoto, tPhotoForm => Assert.Equal("Café at noon", Ui.Text(tPhotoForm, "PhotoCaptionLabel")));
			});
		}

		[Fact]
		public void ManualGeotaggingWritesTheLastPositionOrRefuses()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				Ui.SetFix(null);
				string tPhoto = Ui.MakeJpeg(Path.Combine(m_tFolder, "geotag.jpg"), 64, 48, Color.Gray);
				OnPhotoScreen(tPhoto, tPhotoForm =>
				{
					// The message box is modal, so its answer must be queued before the click that
					// opens it.
					Ui.Answer(Ui.Press("OK"));
					Ui.Click(tPhotoForm, "ManualGeotaggingMenuItem");
					Assert.Equal("No coordinate set", Ui.Text(tPhotoForm, "PhotoLocationLabel"));
				});
				Assert.Equal(new[] { "No GPS coordinates available" }, Ui.m_tMessages);

				// The last valid position is read from these settings values, which are stored as
				// strings.
				Registry.SetValue("HKEY_LOCAL_MACHINE\\Software\\mellazo\\mellazo GPS Photo", "LastValidLatitude", "-33.856");
				Registry.SetValue("HKEY_LOCAL_MACHINE\\Software\\mellazo\\mellazo GPS Photo", "LastValidLongitude", "151.215");
				OnPhotoScreen(tPhoto, tPhotoForm =>
				{
					Ui.Answer(Ui.Press("OK"));
					Ui.Click(tPhotoForm, "ManualGeotaggingMenuItem");
					Assert.Equal("-33.85600, 151.21500", Ui.Text(tPhotoForm, "PhotoLocationLabel"));
				});
				// Index 1, because Run clears the messages only at its start, so the refusal from
				// the first pass stays at index 0.
				Assert.Equal("Use the last known position? (-33.85600, 151.21500)", Ui.m_tMessages[1]);
				OnPhotoScreen(tPhoto, tPhotoForm => Assert.Equal("-33.85600, 151.21500", Ui.Text(tPhotoForm, "PhotoLocationLabel")));
			});
		}

		[Fact]
		public void SelectPhotoLoadsAnotherPhotoIntoTheScreen()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				string tFirst = Ui.MakeJpeg(Path.Combine(m_tFolder, "first.jpg"), 64, 48, Color.Gray);
				string tSecond = Ui.MakeJpeg(Path.Combine(m_tFolder, "second.jpg"), 320, 200, Color.Yellow);
				List<string> tOpenedIn = new List<string>();
				OnPhotoScreen(tFirst, tPhotoForm =>
				{
					Ui.Answer(Ui.Pick(tSecond, tOpenedIn));
					Ui.Click(tPhotoForm, "SelectPhotoMenuItem");
					Assert.Equal("second.jpg", Ui.Text(tPhotoForm, "PhotoCaptionLabel"));
					Assert.StartsWith("320 x 200, ", Ui.Text(tPhotoForm, "PhotoInfoLabel"));
				});
				// Both photos lie in the same folder, and the picker opened from the photo screen
				// started there exactly once.
				Assert.Equal(new[] { m_tFolder }, tOpenedIn);
			});
		}

		[Fact]
		public void AFileThatIsNotAPhotoShowsTheMessageAndTheScreenStaysOpen()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				string tGood = Ui.MakeJpeg(Path.Combine(m_tFolder, "good.jpg"), 320, 200, Color.Yellow);
				string tBroken = Path.Combine(m_tFolder, "broken.jpg");
				File.WriteAllText(tBroken, "not a jpeg");
				OnPhotoScreen(tGood, tPhotoForm =>
				{
					// The broken file needs two handlers: one for the picker, then one for the
					// message box that reports the failed decode.
					Ui.Answer(Ui.Pick(tBroken, new List<string>()), Ui.Press("OK"));
					Ui.Click(tPhotoForm, "SelectPhotoMenuItem");
					tPhotoForm.Refresh();
					Assert.True(tPhotoForm.Visible);
					Assert.Equal("broken.jpg", Ui.Text(tPhotoForm, "PhotoCaptionLabel"));
					// the failed decode leaves the file closed, so that it can be written again
					new FileStream(tBroken, FileMode.Open).Close();
					Ui.Answer(Ui.Pick(tGood, new List<string>()));
					Ui.Click(tPhotoForm, "SelectPhotoMenuItem");
					Assert.StartsWith("320 x 200, ", Ui.Text(tPhotoForm, "PhotoInfoLabel"));
				});
				Assert.Single(Ui.m_tMessages);
				// Exactly one message is expected, and it carries the GDI+ decoding error.
				Assert.Contains("GDI+", Ui.m_tMessages[0]);
			});
		}

		[Fact]
		public void BackClosesThePhotoScreen()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				string tPhoto = Ui.MakeJpeg(Path.Combine(m_tFolder, "back.jpg"), 64, 48, Color.Gray);
				PhotoForm tShown = null;
				OnPhotoScreen(tPhoto, tPhotoForm =>
				{
					tShown = tPhotoForm;
					Ui.Click(tPhotoForm, "BackMenuItem");
					Assert.False(tPhotoForm.Visible);
				});
				// This proves that the handler ran, so the photo screen did open.
				Assert.NotNull(tShown);
			});
		}

		[Fact]
		public void PositionTextParsesBackToTheCoordinates()
		{
			// ConvertPosition is private and takes a rational degrees-minutes-seconds string and a
			// reference letter; the form is constructed but never shown.
			MethodInfo tConvert = typeof(PhotoForm).GetMethod("ConvertPosition", BindingFlags.Instance | BindingFlags.NonPublic);
			PhotoForm tPhotoForm = new PhotoForm();
			// 48 + 8/60 + 13.632/3600 = 48.13712 for N, compared to six decimals.
			Assert.Equal(48.13712, (double)tConvert.Invoke(tPhotoForm, new object[] { "48/1 8/1 13632/1000", "N" }), 6);
			// 11 + 34/60 + 31.44/3600 = 11.5754, negated for W.
			Assert.Equal(-11.5754, (double)tConvert.Invoke(tPhotoForm, new object[] { "11/1 34/1 31440/1000", "W" }), 6);
			// A 0/0 seconds term counts as zero here: 30 minutes give 0.5, negated for S.
			Assert.Equal(-0.5, (double)tConvert.Invoke(tPhotoForm, new object[] { "0/1 30/1 0/0", "S" }), 6);
			tPhotoForm.Dispose();
		}
	}
}
