/*
 * UI tests that drive MainForm through the Ui helpers. Each test runs inside Ui.Run, clears the
 * stored settings, and sets or clears the simulated GPS fix with Ui.SetFix. It then starts the
 * form and clicks menu items by field name. Answers for the dialogs and message boxes a click will
 * open are registered in order with Ui.Answer before that click. Results are checked on controls,
 * on the values MainForm writes under the registry key on close, on Ui.m_tMessages and on the
 * addresses Ui.Opened reports. Settings survive a Close followed by a new StartMain, which is how
 * the tests check that choices are kept.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CaldaRa.Tests
{
	public class MainFormTests
	{
		/// <summary>
		/// The registry key where MainForm keeps its settings. Registry.GetValue with default null
		/// yields null when the key or the value is absent.
		/// </summary>
		private const string m_tKey = "HKEY_LOCAL_MACHINE\\Software\\mellazo\\mellazo GPS Photo";

		private static MenuItem[] AllMenuItems(Menu tMenu)
		{
			// Flattens the menu tree depth first, each item followed by its own sub-items, by
			// recursing through MenuItems; a leaf gives just itself.
			return tMenu.MenuItems.Cast<MenuItem>().SelectMany(tItem => new[] { tItem }.Concat(AllMenuItems(tItem))).ToArray();
		}

		private static string[] Checked(MainForm tMainForm, params string[] tMenuItems)
		{
			// Keeps, in the order given, the names whose MenuItem field is checked. An array of
			// one name proves a radio group has exactly one checked item.
			return tMenuItems.Where(tName => Ui.Get<MenuItem>(tMainForm, tName).Checked).ToArray();
		}

		[Fact]
		public void StartShowsEntriesMenusAndGpsStatus()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				Ui.SetFix("48.137120 11.575400");
				MainForm tMainForm = Ui.StartMain();

				ListView tListView = Ui.Get<ListView>(tMainForm, "MenuListView");
				Assert.Equal(new[] { "Take a new photo...", "Select photo...", "Show photos nearby", "Visit my mellazo gallery", "Visit mellazo website" },
					tListView.Items.Cast<ListViewItem>().Select(tItem => tItem.Text).ToArray());
				// Image indexes 0 to 4 give each entry its own icon from the five-image large
				// image list.
				Assert.Equal(new[] { 0, 1, 2, 3, 4 }, tListView.Items.Cast<ListViewItem>().Select(tItem => tItem.ImageIndex).ToArray());
				Assert.Equal(5, tListView.LargeImageList.Images.Count);

				Assert.Equal(new[] { "Options", "Menu" }, tMainForm.Menu.MenuItems.Cast<MenuItem>().Select(tItem => tItem.Text).ToArray());
				// Every menu item at any depth must have a caption; none may be left with empty
				// text.
				Assert.DoesNotContain(AllMenuItems(tMainForm.Menu), tItem => string.IsNullOrEmpty(tItem.Text));
				// GPS is opened at start, so the toggle already offers to deactivate it.
				Assert.Equal("Deactivate GPS", Ui.Get<MenuItem>(tMainForm, "ActivateGpsMenuItem").Text);
				// WaitFor is needed because the status is updated from GPS events, not at once.
				// The coordinates are shown with five decimals, so 48.137120 appears as 48.13712.
				Ui.WaitFor(() => Ui.Text(tMainForm, "GpsStatusBar") == "GPS activated (48.13712, 11.57540)");
				tMainForm.Close();
			});
		}

		[Fact]
		public void GpsFollowsTheDeviceAndTurnsOffAndOn()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				Ui.SetFix("10.5 -20.25");
				MainForm tMainForm = Ui.StartMain();
				Ui.WaitFor(() => Ui.Text(tMainForm, "GpsStatusBar") == "GPS activated (10.50000, -20.25000)");

				Ui.SetFix("11 12");
				Ui.WaitFor(() => Ui.Text(tMainForm, "GpsStatusBar") == "GPS activated (11.00000, 12.00000)");

				Ui.SetFix(null);
				// With the fix cleared the device stays open, and the status falls back to the
				// waiting text.
				Ui.WaitFor(() => Ui.Text(tMainForm, "GpsStatusBar") == "GPS activated, waiting for coordinates...");

				Ui.Click(tMainForm, "ActivateGpsMenuItem");
				// Deactivating changes the status on the click itself, so no wait is needed here.
				Assert.Equal("No GPS coordinates available", Ui.Text(tMainForm, "GpsStatusBar"));
				Assert.Equal("Activate GPS", Ui.Get<MenuItem>(tMainForm, "ActivateGpsMenuItem").Text);

				// The fix is set before reactivating, so that polling after the reopen finds
				// coordinates.
				Ui.SetFix("1 2");
				Ui.Click(tMainForm, "ActivateGpsMenuItem");
				Ui.WaitFor(() => Ui.Text(tMainForm, "GpsStatusBar") == "GPS activated (1.00000, 2.00000)");
				Assert.Equal("Deactivate GPS", Ui.Get<MenuItem>(tMainForm, "ActivateGpsMenuItem").Text);

				// the last valid position is kept past the fix and written on exit
				Ui.SetFix(null);
				Ui.WaitFor(() => Ui.Text(tMainForm, "GpsStatusBar") == "GPS activated, waiting for coordinates...");
				tMainForm.Close();
				// Both values are stored as strings. They hold the last valid position, 1 and 2,
				// even though no fix remained when the form closed.
				Assert.Equal("1", Registry.GetValue(m_tKey, "LastValidLatitude", null));
				Assert.Equal("2", Registry.GetValue(m_tKey, "LastValidLongitude", null));
			});
		}

		[Fact]
		public void PrivacyIsOneCheckedAndKept()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				string[] tItems = { "PrivacyPublicMenuItem", "PrivacyFriendsMenuItem", "PrivacyFamilyMenuItem", "PrivacyPrivateMenuItem" };
				MainForm tMainForm = Ui.StartMain();
				// After ClearSettings, Public is the checked default.
				Assert.Equal(new[] { "PrivacyPublicMenuItem" }, Checked(tMainForm, tItems));
				Ui.Click(tMainForm, "PrivacyFamilyMenuItem");
				Assert.Equal(new[] { "PrivacyFamilyMenuItem" }, Checked(tMainForm, tItems));
				Ui.Click(tMainForm, "PrivacyFriendsMenuItem");
				Assert.Equal(new[] { "PrivacyFriendsMenuItem" }, Checked(tMainForm, tItems));
				tMainForm.Close();
				// The choice is written as an integer on close and restored on the next start.
				Assert.Equal(500, Registry.GetValue(m_tKey, "PhotoPrivacy", null));

				tMainForm = Ui.StartMain();
				Assert.Equal(new[] { "PrivacyFriendsMenuItem" }, Checked(tMainForm, tItems));
				tMainForm.Close();
			});
		}

		[Fact]
		public void QualityIsOneCheckedSetsTheCameraAndIsKept()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				Ui.SetFix("48 11");
				string[] tItems = { "QualityDefaultMenuItem", "QualityLowMenuItem", "QualityMediumMenuItem", "QualityHighMenuItem" };
				MainForm tMainForm = Ui.StartMain();
				Assert.Equal(new[] { "QualityDefaultMenuItem" }, Checked(tMainForm, tItems));
				Ui.Click(tMainForm, "QualityLowMenuItem");
				// Ticking one quality item clears the previously checked one.
				Assert.Equal(new[] { "QualityLowMenuItem" }, Checked(tMainForm, tItems));

				string tInfo = null;
				Ui.Answer(tForm =>
				{
					tInfo = Ui.Text(tForm, "PhotoInfoLabel");
					File.Delete(((PhotoForm)tForm).m_tFileName);
					tForm.Close();
				});
				Ui.Click(tMainForm, "TakeANewPhotoMenuItem");
				Assert.StartsWith("640 x 480, ", tInfo);
				tMainForm.Close();
				Assert.Equal(1, Registry.GetValue(m_tKey, "PhotoQuality", null));

				tMainForm = Ui.StartMain();
				Assert.Equal(new[] { "QualityLowMenuItem" }, Checked(tMainForm, tItems));
				tMainForm.Close();
			});
		}

		[Fact]
		public void PromptBillableActionsTogglesAndIsKept()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				MainForm tMainForm = Ui.StartMain();
				// After ClearSettings the billable-actions prompt is on; when switched off it is
				// stored as 0.
				Assert.True(Ui.Get<MenuItem>(tMainForm, "PromptBillableActionsMenuItem").Checked);
				Ui.Click(tMainForm, "PromptBillableActionsMenuItem");
				Assert.False(Ui.Get<MenuItem>(tMainForm, "PromptBillableActionsMenuItem").Checked);
				tMainForm.Close();
				Assert.Equal(0, Registry.GetValue(m_tKey, "PromptBillableEvents", null));

				tMainForm = Ui.StartMain();
				Assert.False(Ui.Get<MenuItem>(tMainForm, "PromptBillableActionsMenuItem").Checked);
				Ui.Click(tMainForm, "PromptBillableActionsMenuItem");
				Assert.True(Ui.Get<MenuItem>(tMainForm, "PromptBillableActionsMenuItem").Checked);
				tMainForm.Close();
			});
		}

		[Fact]
		public void ExitClosesGpsAndWritesSettingsForTheNextStart()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				Ui.SetFix("-33.5 151.25");
				MainForm tMainForm = Ui.StartMain();
				Ui.WaitFor(() => Ui.Text(tMainForm, "GpsStatusBar").StartsWith("GPS activated ("));
				Ui.Click(tMainForm, "PrivacyPrivateMenuItem");
				Ui.Click(tMainForm, "QualityHighMenuItem");
				Ui.Click(tMainForm, "PromptBillableActionsMenuItem");
				// The private Gps field is fetched before Exit so that the test can prove
				// afterwards that exiting closed the device.
				Gps tGps = Ui.Get<Gps>(tMainForm, "m_tGps");
				Ui.Click(tMainForm, "ExitMenuItem");
				Assert.False(tGps.Opened);

				// There is no fix on restart, so the last valid position can only come from what
				// Exit wrote.
				Ui.SetFix(null);
				tMainForm = Ui.StartMain();
				Assert.True(Ui.Get<MenuItem>(tMainForm, "PrivacyPrivateMenuItem").Checked);
				Assert.True(Ui.Get<MenuItem>(tMainForm, "QualityHighMenuItem").Checked);
				Assert.False(Ui.Get<MenuItem>(tMainForm, "PromptBillableActionsMenuItem").Checked);
				Assert.Equal(-33.5, Ui.Get<double>(tMainForm, "m_dLastValidLatitude"));
				Assert.Equal(151.25, Ui.Get<double>(tMainForm, "m_dLastValidLongitude"));
				tMainForm.Close();
			});
		}

		[Fact]
		public void FormattedLatitudeAndLongitude()
		{
			MainForm tMainForm = new MainForm();
			// 48.13712 gives 48°; 0.13712 × 60 = 8.2272 gives 8'; 0.2272 × 60 = 13.632''. Negative
			// values use S or W with the absolute value. Minutes and seconds are padded to two
			// digits but degrees are not, as "0°" for −0.25 shows.
			Assert.Equal("48° 08' 13.632'' N", tMainForm.FormattedLatitude(48.13712));
			Assert.Equal("33° 30' 00.000'' S", tMainForm.FormattedLatitude(-33.5));
			Assert.Equal("11° 34' 31.440'' E", tMainForm.FormattedLongitude(11.5754));
			Assert.Equal("0° 15' 00.000'' W", tMainForm.FormattedLongitude(-0.25));
			tMainForm.Dispose();
		}
		/// <summary>
		/// Computes MD5 twice: first the lowercase hex of the ASCII password's MD5, then the MD5 of
		/// that 32-character string, again as lowercase hex without dashes. This is the form
		/// expected in the Password value and in the gallery address.
		/// </summary>
		internal static string Hash(string tPassword)
		{
			System.Security.Cryptography.MD5 tMd5 = System.Security.Cryptography.MD5.Create();
			string tHash = BitConverter.ToString(tMd5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(tPassword))).Replace("-", "").ToLower();
			return BitConverter.ToString(tMd5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(tHash))).Replace("-", "").ToLower();
		}

		private static Action<Form> Account(string tUserName, string tPassword, string tButton, List<string> tShown)
		{
			// The answer records the user name the dialog opened with, overwrites only the fields
			// given non-null values, and then clicks the named menu item.
			return tForm =>
			{
				tShown.Add(Ui.Text(tForm, "UserNameTextBox"));
				if (tUserName != null)
					Ui.Get<TextBox>(tForm, "UserNameTextBox").Text = tUserName;
				if (tPassword != null)
					Ui.Get<TextBox>(tForm, "PasswordTextBox").Text = tPassword;
				Ui.Click(tForm, tButton);
			};
		}

		[Fact]
		public void AccountKeepsTheNameAndThePasswordHash()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				List<string> tShown = new List<string>();
				MainForm tMainForm = Ui.StartMain();
				Ui.Answer(Account("alice", "secret", "OkMenuItem", tShown));
				Ui.Click(tMainForm, "MellazoAccountMenuItem");
				Ui.Click(tMainForm, "ExitMenuItem");
				Assert.Equal("alice", Registry.GetValue(m_tKey, "UserName", null));
				Assert.Equal(Hash("secret"), Registry.GetValue(m_tKey, "Password", null));

				// OK without touching the password keeps the hash; Cancel keeps the old values
				tMainForm = Ui.StartMain();
				Ui.Answer(Account("bob", null, "OkMenuItem", tShown), Account("carol", "other", "CancelMenuItem", tShown));
				Ui.Click(tMainForm, "MellazoAccountMenuItem");
				Ui.Click(tMainForm, "MellazoAccountMenuItem");
				Ui.Click(tMainForm, "ExitMenuItem");
				// The first dialog opens empty after ClearSettings. The second shows the stored
				// "alice", and the third shows "bob", whom the OK before it stored. Cancel with
				// "carol" changes nothing.
				Assert.Equal(new[] { "", "alice", "bob" }, tShown);
				Assert.Equal("bob", Registry.GetValue(m_tKey, "UserName", null));
				// OK with the password box untouched leaves the stored hash as it was.
				Assert.Equal(Hash("secret"), Registry.GetValue(m_tKey, "Password", null));
			});
		}

		[Fact]
		public void AboutShowsTheReceiverAndTransferAndOpensTheVendorsSite()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				MainForm tMainForm = Ui.StartMain();
				string tReceiver = null, tTransferred = null;
				Ui.Answer(tForm =>
				{
					tReceiver = Ui.Text(tForm, "GpsInfoLabel");
					tTransferred = Ui.Text(tForm, "BytesTransferredLabel");
					LinkLabel tLink = Ui.Get<LinkLabel>(tForm, "MellazoLinkLabel");
					// Control.OnClick is protected, so the click on the link is raised through
					// reflection.
					typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tLink, new object[] { EventArgs.Empty });
					tForm.Close();
				});
				Ui.Click(tMainForm, "AboutMenuItem");
				Assert.Equal("CaldaRa stand-in GPS receiver", tReceiver);
				Assert.Equal("0 KiB", tTransferred);
				// Opening the address is seen through Ui.Opened only after a delay, hence the
				// wait.
				Ui.WaitFor(() => Ui.Opened().Contains("http://www.vendor.example"));
				tMainForm.Close();
			});
		}

		[Fact]
		public void TakeANewPhotoTagsItWithThePosition()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				Ui.SetFix("48.13712 -11.5754");
				MainForm tMainForm = Ui.StartMain();
				Ui.WaitFor(() => Ui.Text(tMainForm, "GpsStatusBar").StartsWith("GPS activated ("));
				string tFileName = null, tLocation = null, tInfo = null;
				Ui.Answer(tForm =>
				{
					tFileName = ((PhotoForm)tForm).m_tFileName;
					tLocation = Ui.Text(tForm, "PhotoLocationLabel");
					tInfo = Ui.Text(tForm, "PhotoInfoLabel");
					tForm.Close();
				});
				Ui.Click(tMainForm, "TakeANewPhotoMenuItem");
				Assert.Equal("48.13712, -11.57540", tLocation);
				// Default quality takes 1280 × 960.
				Assert.StartsWith("1280 x 960, ", tInfo);
				Exif tExif = new Exif(tFileName);
				// 48.13712 is stored as 48/1 8/1 13632/1000, the seconds 13.632 in thousandths.
				// The negative longitude gives ref W.
				Assert.Equal("48/1 8/1 13632/1000", tExif.GetTag(IfdType.GPS_IFD, TagId.GPSLatitude).ValueString);
				Assert.Equal("N", tExif.GetTag(IfdType.GPS_IFD, TagId.GPSLatitudeRef).ValueString);
				Assert.Equal("W", tExif.GetTag(IfdType.GPS_IFD, TagId.GPSLongitudeRef).ValueString);
				File.Delete(tFileName);
				tMainForm.Close();
			});
		}

		[Fact]
		public void TakeANewPhotoWithoutAFixAsksForTheLastPositionOrRefuses()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				Ui.SetFix(null);
				MainForm tMainForm = Ui.StartMain();
				Ui.Answer(Ui.Press("OK"));
				Ui.Click(tMainForm, "TakeANewPhotoMenuItem");
				// With no fix and no stored position, only a message box appears and no photo form
				// opens.
				Assert.Equal(new[] { "No GPS coordinates available" }, Ui.m_tMessages);
				tMainForm.Close();

				Registry.SetValue(m_tKey, "LastValidLatitude", "10.5");
				Registry.SetValue(m_tKey, "LastValidLongitude", "20.25");
				tMainForm = Ui.StartMain();
				string tLocation = null;
				// With a stored position, the first click answers Cancel to the question and opens
				// no photo. The second click answers OK and gets a photo form at the stored
				// position.
				Ui.Answer(Ui.Press("Cancel"), Ui.Press("OK"), tForm =>
				{
					tLocation = Ui.Text(tForm, "PhotoLocationLabel");
					File.Delete(((PhotoForm)tForm).m_tFileName);
					tForm.Close();
				});
				Ui.Click(tMainForm, "TakeANewPhotoMenuItem");
				Ui.Click(tMainForm, "TakeANewPhotoMenuItem");
				Assert.Equal("Use the last known position? (10.50000, 20.25000)", Ui.m_tMessages[1]);
				Assert.Equal("10.50000, 20.25000", tLocation);
				tMainForm.Close();
			});
		}

		[Fact]
		public void SelectPhotoOpensInTheRememberedFolder()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				string tFolder = Path.Combine(Ui.m_tFolder, "select");
				string tPhoto = Ui.MakeJpeg(Path.Combine(tFolder, "tower.jpg"), 320, 240, Color.Blue);
				List<string> tOpenedIn = new List<string>();
				List<string> tShown = new List<string>();
				Action<Form> tPhotoScreen = tForm =>
				{
					tShown.Add(((PhotoForm)tForm).m_tFileName);
					tForm.Close();
				};
				MainForm tMainForm = Ui.StartMain();
				// Ui.Pick answers the picture dialog with tPhoto and records the folder the dialog
				// opened in.
				Ui.Answer(Ui.Pick(tPhoto, tOpenedIn), tPhotoScreen);
				Ui.Click(tMainForm, "SelectPhotoMenuItem");
				Ui.Click(tMainForm, "ExitMenuItem");
				Assert.Equal(tFolder, Registry.GetValue(m_tKey, "PhotoStoragePath", null));

				tMainForm = Ui.StartMain();
				Ui.Answer(Ui.Pick(tPhoto, tOpenedIn), tPhotoScreen);
				Ui.Click(tMainForm, "SelectPhotoMenuItem");
				// The first dialog opened elsewhere, as no folder was stored yet. Exit stored the
				// chosen photo's folder, and the next start opens the dialog there.
				Assert.NotEqual(tFolder, tOpenedIn[0]);
				Assert.Equal(tFolder, tOpenedIn[1]);
				Assert.Equal(new[] { tPhoto, tPhoto }, tShown);
				tMainForm.Close();
			});
		}

		[Fact]
		public void ShowPhotosNearbyOpensTheListForThePosition()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				Ui.SetFix(null);
				MainForm tMainForm = Ui.StartMain();
				Ui.Answer(Ui.Press("OK"));
				Ui.Click(tMainForm, "ShowPhotosNearbyMenuItem");
				Assert.Equal(new[] { "No GPS coordinates available" }, Ui.m_tMessages);

				Ui.SetFix("48.5 11.25");
				Ui.WaitFor(() => Ui.Text(tMainForm, "GpsStatusBar").StartsWith("GPS activated ("));
				Ui.Click(tMainForm, "ShowPhotosNearbyMenuItem");
				// With a fix, the click opens the nearby list at once, with no question.
				Ui.WaitFor(() => Ui.Opened().Length == 1);

				// without a fix the last position is used, after a question
				Ui.SetFix(null);
				Ui.WaitFor(() => Ui.Text(tMainForm, "GpsStatusBar") == "GPS activated, waiting for coordinates...");
				Ui.Pump(1500);
				Ui.Answer(Ui.Press("Cancel"), Ui.Press("OK"));
				Ui.Click(tMainForm, "ShowPhotosNearbyMenuItem");
				Ui.Click(tMainForm, "ShowPhotosNearbyMenuItem");
				Ui.WaitFor(() => Ui.Opened().Length == 2);
				// Cancel opened nothing, and OK opened the list at the last fix. Both addresses
				// carry 48.5 and 11.25 as plain numbers, not with five decimals.
				Assert.Equal(new[] { "http://www.mellazo.example/pda/photo_list.php?latitude=48.5&longitude=11.25",
					"http://www.mellazo.example/pda/photo_list.php?latitude=48.5&longitude=11.25" }, Ui.Opened());
				tMainForm.Close();
			});
		}

		[Fact]
		public void VisitMyGalleryAsksForAnAccountThenOpensIt()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				List<string> tShown = new List<string>();
				MainForm tMainForm = Ui.StartMain();
				Ui.Answer(Ui.Press("OK"), Account("Anna Maria", "secret", "OkMenuItem", tShown));
				Ui.Click(tMainForm, "VisitMyMellazoGalleryMenuItem");
				// With no account stored, the first click shows a message followed by the account
				// dialog and opens no page.
				Assert.Equal(new[] { "Your mellazo account is incomplete. Please enter your user name and password." }, Ui.m_tMessages);
				Assert.Empty(Ui.Opened());

				Ui.Click(tMainForm, "VisitMyMellazoGalleryMenuItem");
				Ui.WaitFor(() => Ui.Opened().Length == 1);
				// the address reaches the browser whole, its user name encoded
				Assert.Equal(new[] { "https://www.mellazo.example/pda/photo_list.php?user=Anna%20Maria&password=" + Hash("secret") }, Ui.Opened());
				tMainForm.Close();
			});
		}

		[Fact]
		public void VisitWebsiteOpensTheSite()
		{
			Ui.Run(() =>
			{
				Ui.ClearSettings();
				MainForm tMainForm = Ui.StartMain();
				Ui.Click(tMainForm, "VisitMellazoWebsiteMenuItem");
				Ui.WaitFor(() => Ui.Opened().Length == 1);
				// The website opens at the plain http address, with no query string.
				Assert.Equal("http://www.mellazo.example", Ui.Opened()[0]);
				tMainForm.Close();
			});
		}
	}
}
