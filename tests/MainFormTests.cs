using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CaldaRa.Tests
{
	public class MainFormTests
	{
		private const string m_tKey = "HKEY_LOCAL_MACHINE\\Software\\mellazo\\mellazo GPS Photo";

		private static MenuItem[] AllMenuItems(Menu tMenu)
		{
			return tMenu.MenuItems.Cast<MenuItem>().SelectMany(tItem => new[] { tItem }.Concat(AllMenuItems(tItem))).ToArray();
		}

		private static string[] Checked(MainForm tMainForm, params string[] tMenuItems)
		{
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
				Assert.Equal(new[] { 0, 1, 2, 3, 4 }, tListView.Items.Cast<ListViewItem>().Select(tItem => tItem.ImageIndex).ToArray());
				Assert.Equal(5, tListView.LargeImageList.Images.Count);

				Assert.Equal(new[] { "Options", "Menu" }, tMainForm.Menu.MenuItems.Cast<MenuItem>().Select(tItem => tItem.Text).ToArray());
				Assert.DoesNotContain(AllMenuItems(tMainForm.Menu), tItem => string.IsNullOrEmpty(tItem.Text));
				Assert.Equal("Deactivate GPS", Ui.Get<MenuItem>(tMainForm, "ActivateGpsMenuItem").Text);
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
				Ui.WaitFor(() => Ui.Text(tMainForm, "GpsStatusBar") == "GPS activated, waiting for coordinates...");

				Ui.Click(tMainForm, "ActivateGpsMenuItem");
				Assert.Equal("No GPS coordinates available", Ui.Text(tMainForm, "GpsStatusBar"));
				Assert.Equal("Activate GPS", Ui.Get<MenuItem>(tMainForm, "ActivateGpsMenuItem").Text);

				Ui.SetFix("1 2");
				Ui.Click(tMainForm, "ActivateGpsMenuItem");
				Ui.WaitFor(() => Ui.Text(tMainForm, "GpsStatusBar") == "GPS activated (1.00000, 2.00000)");
				Assert.Equal("Deactivate GPS", Ui.Get<MenuItem>(tMainForm, "ActivateGpsMenuItem").Text);

				// the last valid position is kept past the fix and written on exit
				Ui.SetFix(null);
				Ui.WaitFor(() => Ui.Text(tMainForm, "GpsStatusBar") == "GPS activated, waiting for coordinates...");
				tMainForm.Close();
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
				Assert.Equal(new[] { "PrivacyPublicMenuItem" }, Checked(tMainForm, tItems));
				Ui.Click(tMainForm, "PrivacyFamilyMenuItem");
				Assert.Equal(new[] { "PrivacyFamilyMenuItem" }, Checked(tMainForm, tItems));
				Ui.Click(tMainForm, "PrivacyFriendsMenuItem");
				Assert.Equal(new[] { "PrivacyFriendsMenuItem" }, Checked(tMainForm, tItems));
				tMainForm.Close();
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
				Gps tGps = Ui.Get<Gps>(tMainForm, "m_tGps");
				Ui.Click(tMainForm, "ExitMenuItem");
				Assert.False(tGps.Opened);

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
			Assert.Equal("48° 08' 13.632'' N", tMainForm.FormattedLatitude(48.13712));
			Assert.Equal("33° 30' 00.000'' S", tMainForm.FormattedLatitude(-33.5));
			Assert.Equal("11° 34' 31.440'' E", tMainForm.FormattedLongitude(11.5754));
			Assert.Equal("0° 15' 00.000'' W", tMainForm.FormattedLongitude(-0.25));
			tMainForm.Dispose();
		}
	}
}
