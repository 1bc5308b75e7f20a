/*
 * Main window of a device application that tags camera photos with GPS coordinates and hands them
 * to an upload dialog. On load it reads settings from the registry, applies the saved language to
 * the resource strings, relabels the menus and opens the GPS. GPS events are forwarded through
 * m_tEventHandler and Invoke to UpdateData, which refreshes the status bar and the last valid
 * position. Menu items and the five list-view entries lead to the same actions, which pass
 * credentials, privacy, upload URL and that position to PhotoForm and add its byte count to a
 * running total. On close the GPS is shut and settings are written back to the registry.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using OpenNETCF;
using Microsoft.WindowsCE.Forms;
using Microsoft.WindowsMobile.Forms;
using OpenNETCF.Drawing;


namespace CaldaRa
{
	public class MainForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private MainMenu MainMenu;
		private MenuItem MenuMenuItem;
		private MenuItem TakeANewPhotoMenuItem;
		private MenuItem OptionsMenuItem;
		private MenuItem ActivateGpsMenuItem;
		private MenuItem SelectPhotoMenuItem;
		private MenuItem VisitMellazoWebsiteMenuItem;
		private MenuItem ShowPhotosNearbyMenuItem;
		private MenuItem VisitMyMellazoGalleryMenuItem;
		private MenuItem PhotoPrivacyMenuItem;
		private MenuItem PhotoQualityMenuItem;
		private MenuItem MellazoAccountMenuItem;
		private MenuItem menuItem14;
		private MenuItem HelpMenuItem;
		private MenuItem AboutMenuItem;
		private MenuItem menuItem17;
		private MenuItem ExitMenuItem;
		private MenuItem PrivacyPublicMenuItem;
		private MenuItem PrivacyFriendsMenuItem;
		private MenuItem PrivacyFamilyMenuItem;
		private MenuItem PrivacyPrivateMenuItem;
		private MenuItem QualityDefaultMenuItem;
		private MenuItem QualityLowMenuItem;
		private MenuItem QualityMediumMenuItem;
		private MenuItem QualityHighMenuItem;
		private MenuItem PromptBillableActionsMenuItem;
		private StatusBar GpsStatusBar;
		private ListView MenuListView;
		private ImageList MenuLargeImageList;
		private Microsoft.WindowsCE.Forms.HardwareButton HardwareButton;

		/// <summary>
		/// Shared GPS source: the same instance is handed to each PhotoForm, and its Opened flag
		/// decides whether a live fix can be used.
		/// </summary>
		private Gps m_tGps = new Gps();
		private const string m_tRegistryKeyName = "HKEY_LOCAL_MACHINE\\Software\\mellazo\\mellazo GPS Photo";
		private string m_tUserName = "";
		private string m_tPassword = "";
		private string m_tPhotoStoragePath = "";
		private string m_tLanguage = "";
		/// <summary>
		/// Default upload endpoint, replaced by the registry's UploadUrl value when
		/// ReadRegistrySettings gets that far, then passed to PhotoForm unchanged.
		/// </summary>
		private string m_tUploadUrl = "https://www.photo-upload.example/photo_upload_client.php";
		/// <summary>
		/// Set only by StateChanged and read by AboutMenuItem_Click for the device's friendly name.
		/// </summary>
		private GpsDeviceState m_tDeviceState = null;
		/// <summary>
		/// Latest fix, null until the first event or poll; written both by LocationChanged and by
		/// UpdateData's own poll.
		/// </summary>
		private GpsPosition m_tPosition = null;
		/// <summary>
		/// Non-null only while the GPS is open; LocationChanged and StateChanged forward to the UI
		/// thread only when it is set, so nulling it silences late events.
		/// </summary>
		private System.EventHandler m_tEventHandler = null;
		private DeviceStateChangedEventHandler m_tDeviceStateHandler = null;
		private LocationChangedEventHandler m_tLocationHandler = null;
		/// <summary>
		/// Last coordinates from a fix with both parts valid, persisted in the registry;
		/// TakeANewPhoto and ShowPhotosNearby treat the pair (0, 0) as no position known.
		/// </summary>
		private double m_dLastValidLatitude = 0;
		private double m_dLastValidLongitude = 0;
		private bool m_bPromptBillableEvents = true;
		private string m_tLastGpsStatusText = "";
		private LocationInfo[] m_tLocationInfos = new LocationInfo[1024];
		/// <summary>
		/// 0 to 3 for Default, Low, Medium and High; drives the menu check marks and the camera
		/// resolution, and any other value acts like Default.
		/// </summary>
		private int m_iPhotoQuality = 0;
		/// <summary>
		/// Holds 0, 500, 800 or 1000 as set by the Public, Friends, Family and Private items;
		/// passed to PhotoForm as is.
		/// </summary>
		private int m_iPhotoPrivacy = 0;
		/// <summary>
		/// Running total of the byte counts reported by each PhotoForm dialog; shown in AboutForm
		/// and not persisted.
		/// </summary>
		private double m_dBytesTransferred = 0;
		
		#region mellazo GPS Photo class LocationInfo

		/// <summary>
		/// Plain record of a latitude, longitude, speed and timestamp held in public fields.
		/// </summary>
		private class LocationInfo
		{
			public double m_dLatitude;
			public double m_dLongitude;
			public double m_dSpeed;
			public DateTime m_tDateTime;

			private LocationInfo()
			{
				m_dLatitude = 0;
				m_dLongitude = 0;
				m_dSpeed = 0;
				// new DateTime() is DateTime.MinValue, so a sample not yet filled in carries the
				// earliest possible time.
				m_tDateTime = new DateTime();
			}
		}

		#endregion mellazo GPS Photo class LocationInfo


		[DllImport("coredll.dll", SetLastError = true)]
		private static extern void MessageBeep(int type);


		#region Windows Forms Designer generated code

		/// <summary>
		/// Releases the designer's component container only on explicit disposal; base.Dispose runs
		/// in both cases so the form's own resources are freed.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		/// <summary>
		/// Builds both menus, the status bar and the list view. The five list items are added in
		/// the order that MenuListView_ItemActivate's case numbers rely on, and their ImageIndex 0
		/// to 4 pick the five images in the order they are added to MenuLargeImageList. The Checked
		/// states set here (Public, Default, Prompt) are only initial and are replaced by
		/// UpdateMenuItems once settings are loaded.
		/// </summary>
		private void InitializeComponent()
		{
			System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem();
			System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem();
			System.Windows.Forms.ListViewItem listViewItem3 = new System.Windows.Forms.ListViewItem();
			System.Windows.Forms.ListViewItem listViewItem4 = new System.Windows.Forms.ListViewItem();
			System.Windows.Forms.ListViewItem listViewItem5 = new System.Windows.Forms.ListViewItem();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.MainMenu = new System.Windows.Forms.MainMenu();
			this.OptionsMenuItem = new System.Windows.Forms.MenuItem();
			this.ActivateGpsMenuItem = new System.Windows.Forms.MenuItem();
			this.PhotoPrivacyMenuItem = new System.Windows.Forms.MenuItem();
			this.PrivacyPublicMenuItem = new System.Windows.Forms.MenuItem();
			this.PrivacyFriendsMenuItem = new System.Windows.Forms.MenuItem();
			this.PrivacyFamilyMenuItem = new System.Windows.Forms.MenuItem();
			this.PrivacyPrivateMenuItem = new System.Windows.Forms.MenuItem();
			this.PhotoQualityMenuItem = new System.Windows.Forms.MenuItem();
			this.QualityDefaultMenuItem = new System.Windows.Forms.MenuItem();
			this.QualityLowMenuItem = new System.Windows.Forms.MenuItem();
			this.QualityMediumMenuItem = new System.Windows.Forms.MenuItem();
			this.QualityHighMenuItem = new System.Windows.Forms.MenuItem();
			this.PromptBillableActionsMenuItem = new System.Windows.Forms.MenuItem();
			this.MellazoAccountMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem14 = new System.Windows.Forms.MenuItem();
			this.AboutMenuItem = new System.Windows.Forms.MenuItem();
			this.HelpMenuItem = new System.Windows.Forms.MenuItem();
			this.MenuMenuItem = new System.Windows.Forms.MenuItem();
			this.TakeANewPhotoMenuItem = new System.Windows.Forms.MenuItem();
			this.SelectPhotoMenuItem = new System.Windows.Forms.MenuItem();
			this.ShowPhotosNearbyMenuItem = new System.Windows.Forms.MenuItem();
			this.VisitMyMellazoGalleryMenuItem = new System.Windows.Forms.MenuItem();
			this.VisitMellazoWebsiteMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem17 = new System.Windows.Forms.MenuItem();
			this.ExitMenuItem = new System.Windows.Forms.MenuItem();
			this.GpsStatusBar = new System.Windows.Forms.StatusBar();
			this.MenuListView = new System.Windows.Forms.ListView();
			this.MenuLargeImageList = new System.Windows.Forms.ImageList();
			this.HardwareButton = new Microsoft.WindowsCE.Forms.HardwareButton();
			this.SuspendLayout();
			// 
			// MainMenu
			// 
			this.MainMenu.MenuItems.Add(this.OptionsMenuItem);
			this.MainMenu.MenuItems.Add(this.MenuMenuItem);
			// 
			// OptionsMenuItem
			// 
			this.OptionsMenuItem.MenuItems.Add(this.ActivateGpsMenuItem);
			this.OptionsMenuItem.MenuItems.Add(this.PhotoPrivacyMenuItem);
			this.OptionsMenuItem.MenuItems.Add(this.PhotoQualityMenuItem);
			this.OptionsMenuItem.MenuItems.Add(this.PromptBillableActionsMenuItem);
			this.OptionsMenuItem.MenuItems.Add(this.MellazoAccountMenuItem);
			this.OptionsMenuItem.MenuItems.Add(this.menuItem14);
			this.OptionsMenuItem.MenuItems.Add(this.HelpMenuItem);
			this.OptionsMenuItem.MenuItems.Add(this.AboutMenuItem);
			this.OptionsMenuItem.Text = "Options";
			// 
			// ActivateGpsMenuItem
			// 
			this.ActivateGpsMenuItem.Text = "Activate GPS";
			this.ActivateGpsMenuItem.Click += new System.EventHandler(this.ActivateGpsMenuItem_Click);
			// 
			// PhotoPrivacyMenuItem
			// 
			this.PhotoPrivacyMenuItem.MenuItems.Add(this.PrivacyPublicMenuItem);
			this.PhotoPrivacyMenuItem.MenuItems.Add(this.PrivacyFriendsMenuItem);
			this.PhotoPrivacyMenuItem.MenuItems.Add(this.PrivacyFamilyMenuItem);
			this.PhotoPrivacyMenuItem.MenuItems.Add(this.PrivacyPrivateMenuItem);
			this.PhotoPrivacyMenuItem.Text = "Photo Privacy";
			// 
			// PrivacyPublicMenuItem
			// 
			this.PrivacyPublicMenuItem.Checked = true;
			this.PrivacyPublicMenuItem.Text = "Public";
			this.PrivacyPublicMenuItem.Click += new System.EventHandler(this.PrivacyPublicMenuItem_Click);
			// 
			// PrivacyFriendsMenuItem
			// 
			this.PrivacyFriendsMenuItem.Text = "Friends";
			this.PrivacyFriendsMenuItem.Click += new System.EventHandler(this.PrivacyFriendsMenuItem_Click);
			// 
			// PrivacyFamilyMenuItem
			// 
			this.PrivacyFamilyMenuItem.Text = "Family";
			this.PrivacyFamilyMenuItem.Click += new System.EventHandler(this.PrivacyFamilyMenuItem_Click);
			// 
			// PrivacyPrivateMenuItem
			// 
			this.PrivacyPrivateMenuItem.Text = "Private";
			this.PrivacyPrivateMenuItem.Click += new System.EventHandler(this.PrivacyPrivateMenuItem_Click);
			// 
			// PhotoQualityMenuItem
			// 
			this.PhotoQualityMenuItem.MenuItems.Add(this.QualityDefaultMenuItem);
			this.PhotoQualityMenuItem.MenuItems.Add(this.QualityLowMenuItem);
			this.PhotoQualityMenuItem.MenuItems.Add(this.QualityMediumMenuItem);
			this.PhotoQualityMenuItem.MenuItems.Add(this.QualityHighMenuItem);
			this.PhotoQualityMenuItem.Text = "Photo Quality";
			// 
			// QualityDefaultMenuItem
			// 
			this.QualityDefaultMenuItem.Checked = true;
			this.QualityDefaultMenuItem.Text = "Default";
			this.QualityDefaultMenuItem.Click += new System.EventHandler(this.QualityDefaultMenuItem_Click);
			// 
			// QualityLowMenuItem
			// 
			this.QualityLowMenuItem.Text = "Low";
			this.QualityLowMenuItem.Click += new System.EventHandler(this.QualityLowMenuItem_Click);
			// 
			// QualityMediumMenuItem
			// 
			this.QualityMediumMenuItem.Text = "Medium";
			this.QualityMediumMenuItem.Click += new System.EventHandler(this.QualityMediumMenuItem_Click);
			// 
			// QualityHighMenuItem
			// 
			this.QualityHighMenuItem.Text = "High";
			this.QualityHighMenuItem.Click += new System.EventHandler(this.QualityHighMenuItem_Click);
			// 
			// PromptBillableActionsMenuItem
			// 
			this.PromptBillableActionsMenuItem.Checked = true;
			this.PromptBillableActionsMenuItem.Text = "Prompt Billable Actions";
			this.PromptBillableActionsMenuItem.Click += new System.EventHandler(this.PromptBillableActionsMenuItem_Click);
			// 
			// MellazoAccountMenuItem
			// 
			this.MellazoAccountMenuItem.Text = "mellazo Account...";
			this.MellazoAccountMenuItem.Click += new System.EventHandler(this.MellazoAccountMenuItem_Click);
			// 
			// menuItem14
			// 
			this.menuItem14.Text = "-";
			// 
			// AboutMenuItem
			// 
			this.AboutMenuItem.Text = "About";
			this.AboutMenuItem.Click += new System.EventHandler(this.AboutMenuItem_Click);
			// 
			// HelpMenuItem
			// 
			this.HelpMenuItem.Enabled = false;
			this.HelpMenuItem.Text = "Help";
			this.HelpMenuItem.Click += new System.EventHandler(this.HelpMenuItem_Click);
			// 
			// MenuMenuItem
			// 
			this.MenuMenuItem.MenuItems.Add(this.TakeANewPhotoMenuItem);
			this.MenuMenuItem.MenuItems.Add(this.SelectPhotoMenuItem);
			this.MenuMenuItem.MenuItems.Add(this.ShowPhotosNearbyMenuItem);
			this.MenuMenuItem.MenuItems.Add(this.VisitMyMellazoGalleryMenuItem);
			this.MenuMenuItem.MenuItems.Add(this.VisitMellazoWebsiteMenuItem);
			this.MenuMenuItem.MenuItems.Add(this.menuItem17);
			this.MenuMenuItem.MenuItems.Add(this.ExitMenuItem);
			this.MenuMenuItem.Text = "Menu";
			// 
			// TakeANewPhotoMenuItem
			// 
			this.TakeANewPhotoMenuItem.Text = "Take a New Photo...";
			this.TakeANewPhotoMenuItem.Click += new System.EventHandler(this.TakeANewPhotoMenuItem_Click);
			// 
			// SelectPhotoMenuItem
			// 
			this.SelectPhotoMenuItem.Text = "Select Photo...";
			this.SelectPhotoMenuItem.Click += new System.EventHandler(this.SelectPhotoMenuItem_Click);
			// 
			// ShowPhotosNearbyMenuItem
			// 
			this.ShowPhotosNearbyMenuItem.Text = "Show Photos Nearby";
			this.ShowPhotosNearbyMenuItem.Click += new System.EventHandler(this.ShowPhotosNearbyMenuItem_Click);
			// 
			// VisitMyMellazoGalleryMenuItem
			// 
			this.VisitMyMellazoGalleryMenuItem.Text = "Visit My mellazo Gallery";
			this.VisitMyMellazoGalleryMenuItem.Click += new System.EventHandler(this.VisitMyMellazoGalleryMenuItem_Click);
			// 
			// VisitMellazoWebsiteMenuItem
			// 
			this.VisitMellazoWebsiteMenuItem.Text = "Visit mellazo Website";
			this.VisitMellazoWebsiteMenuItem.Click += new System.EventHandler(this.VisitMellazoWebsiteMenuItem_Click);
			// 
			// menuItem17
			// 
			this.menuItem17.Text = "-";
			// 
			// ExitMenuItem
			// 
			this.ExitMenuItem.Text = "Exit";
			this.ExitMenuItem.Click += new System.EventHandler(this.ExitMenuItem_Click);
			// 
			// GpsStatusBar
			// 
			this.GpsStatusBar.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.GpsStatusBar.Location = new System.Drawing.Point(0, 248);
			this.GpsStatusBar.Name = "GpsStatusBar";
			this.GpsStatusBar.Size = new System.Drawing.Size(240, 20);
			// 
			// MenuListView
			// 
			this.MenuListView.Activation = System.Windows.Forms.ItemActivation.OneClick;
			this.MenuListView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.MenuListView.FullRowSelect = true;
			listViewItem1.ImageIndex = 0;
			listViewItem1.Text = "Take a new photo...";
			listViewItem2.ImageIndex = 1;
			listViewItem2.Text = "Select photo...";
			listViewItem3.ImageIndex = 2;
			listViewItem3.Text = "Show photos nearby";
			listViewItem4.ImageIndex = 3;
			listViewItem4.Text = "Visit my mellazo gallery";
			listViewItem5.ImageIndex = 4;
			listViewItem5.Text = "Visit mellazo website";
			this.MenuListView.Items.Add(listViewItem1);
			this.MenuListView.Items.Add(listViewItem2);
			this.MenuListView.Items.Add(listViewItem3);
			this.MenuListView.Items.Add(listViewItem4);
			this.MenuListView.Items.Add(listViewItem5);
			this.MenuListView.LargeImageList = this.MenuLargeImageList;
			this.MenuListView.Location = new System.Drawing.Point(0, 0);
			this.MenuListView.Name = "MenuListView";
			this.MenuListView.Size = new System.Drawing.Size(240, 248);
			this.MenuListView.SmallImageList = this.MenuLargeImageList;
			this.MenuListView.TabIndex = 1;
			this.MenuListView.ItemActivate += new System.EventHandler(this.MenuListView_ItemActivate);
			// 
			// MenuLargeImageList
			// 
			this.MenuLargeImageList.ImageSize = new System.Drawing.Size(62, 45);
			this.MenuLargeImageList.Images.Clear();
			this.MenuLargeImageList.Images.Add(((System.Drawing.Image)(resources.GetObject("resource"))));
			this.MenuLargeImageList.Images.Add(((System.Drawing.Image)(resources.GetObject("resource1"))));
			this.MenuLargeImageList.Images.Add(((System.Drawing.Image)(resources.GetObject("resource2"))));
			this.MenuLargeImageList.Images.Add(((System.Drawing.Image)(resources.GetObject("resource3"))));
			this.MenuLargeImageList.Images.Add(((System.Drawing.Image)(resources.GetObject("resource4"))));
			// 
			// HardwareButton
			// 
			this.HardwareButton.AssociatedControl = null;
			this.HardwareButton.HardwareKey = Microsoft.WindowsCE.Forms.HardwareKeys.ApplicationKey6;
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.MenuListView);
			this.Controls.Add(this.GpsStatusBar);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.MainMenu;
			this.Name = "MainForm";
			this.Text = "mellazo GPS Photo";
			this.Closed += new System.EventHandler(this.MainForm_Closed);
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.ResumeLayout(false);
		}
		#endregion
		

		#region mellazo GPS Photo constructor

		/// <summary>
		/// Builds the controls only; settings, localization and the GPS start in MainForm_Load.
		/// </summary>
		public MainForm()
		{
			InitializeComponent();
		}

		#endregion mellazo GPS Photo constructor

		#region mellazo GPS Photo implementation

		/// <summary>
		/// Order matters: settings must be read before the culture is set, and the culture must be
		/// set before any localized string is read, because the strongly typed resource class looks
		/// strings up in its Culture.
		/// </summary>
		private void MainForm_Load(object sender, System.EventArgs e)
		{
			ReadRegistrySettings();

			// set language and culture
			if( m_tLanguage != "")
				CaldaRa.Properties.Text.Culture = new CultureInfo(m_tLanguage);

			// initialize GPS reception
			m_tDeviceStateHandler = new DeviceStateChangedEventHandler(StateChanged);
			// The handler objects are kept in fields so that ToggleGpsActivation and
			// MainForm_Closed can attach and detach these same instances.
			m_tGps.DeviceStateChanged += m_tDeviceStateHandler;
			m_tLocationHandler = new LocationChangedEventHandler(LocationChanged);
			m_tGps.LocationChanged += m_tLocationHandler;

			// initialize menu item texts according to language settings
			MenuListView.Items[0].Text = TakeANewPhotoMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMainView_2 + "...";
			// Each list item and its menu twin get the same string, so the item indices here must
			// follow the designer's item order.
			MenuListView.Items[1].Text = SelectPhotoMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMainView_3 + "...";
			MenuListView.Items[2].Text = ShowPhotosNearbyMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMainView_5;
			MenuListView.Items[3].Text = VisitMyMellazoGalleryMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMainView_6;
			MenuListView.Items[4].Text = VisitMellazoWebsiteMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMainView_4;

			ExitMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMainView_18;

			// ToggleGpsActivation swaps this label for another resource string whenever the GPS
			// opens or closes.
			ActivateGpsMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMainView_10;
			PhotoPrivacyMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMainView_17;
			PhotoQualityMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMainView_15;
			PromptBillableActionsMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMainView_16;
			MellazoAccountMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMainView_12 + "...";
			AboutMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMainView_14;
			HelpMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMainView_20;

			PrivacyPublicMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoUploadPrivacyView_2;
			PrivacyFriendsMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoUploadPrivacyView_4;
			PrivacyFamilyMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoUploadPrivacyView_6;
			PrivacyPrivateMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoUploadPrivacyView_8;

			QualityDefaultMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoPhotoQualityView_5;
			QualityLowMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoPhotoQualityView_7;
			QualityMediumMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoPhotoQualityView_9;
			QualityHighMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoPhotoQualityView_11;

			MenuMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMenuMenu;
			OptionsMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMenuOptions;

			// The GPS is still closed here, so this call opens it; UpdateMenuItems then sets the
			// check marks from the loaded settings.
			ToggleGpsActivation();
			UpdateMenuItems();
		}

		/// <summary>
		/// Settings are saved even when the GPS was never opened or was switched off from the menu.
		/// </summary>
		private void MainForm_Closed(object sender, System.EventArgs e)
		{
			if(m_tGps.Opened)
			{
				// detach from events
				m_tEventHandler = null;
				// The forwarding handler is cleared before detaching and closing, so an event
				// arriving in between is dropped rather than invoked on a closing form.
				m_tGps.DeviceStateChanged -= m_tDeviceStateHandler;
				m_tGps.LocationChanged -= m_tLocationHandler;

				m_tGps.Close();
			}

			WriteRegistrySettings();
		}

		/// <summary>
		/// Loads each setting in turn; the empty catch stops at the first failure and keeps what
		/// was read up to that point.
		/// </summary>
		private void ReadRegistrySettings()
		{
			try
			{
				// Fixed en-us parsing matches WriteRegistrySettings, so a coordinate saved as
				// 48.1375 reads back the same whatever the device locale.
				CultureInfo tCultureInfo = new CultureInfo("en-us");

				// read registry settings only if they exist
				m_tUserName = (string)Registry.GetValue(m_tRegistryKeyName, "UserName", "");
				// GetValue returns null when the whole key is missing (the default applies only to
				// a missing value name), hence the fallbacks to empty strings.
				if(m_tUserName == null)
					m_tUserName = "";
				
				m_tPassword = (string)Registry.GetValue(m_tRegistryKeyName, "Password", "");
				if(m_tPassword == null)
					m_tPassword = "";

				m_tPhotoStoragePath = (string)Registry.GetValue(m_tRegistryKeyName, "PhotoStoragePath", "");
				if(m_tPhotoStoragePath == null)
					m_tPhotoStoragePath = "";

				// With the key missing the cast gives null and Double.Parse throws, so the catch
				// leaves this and every later field at its initializer.
				m_dLastValidLatitude = Double.Parse((string)Registry.GetValue(m_tRegistryKeyName, "LastValidLatitude", "0"), tCultureInfo);
				m_dLastValidLongitude = Double.Parse((string)Registry.GetValue(m_tRegistryKeyName, "LastValidLongitude", "0"), tCultureInfo);

				// Compares the boxed registry object with int 1: a missing value defaults to 1 and
				// gives true, a stored 0 gives false, and a value of another type also gives
				// false.
				m_bPromptBillableEvents = Registry.GetValue(m_tRegistryKeyName, "PromptBillableEvents", 1).Equals(1) ? true : false;
				// A stored value that is not an integer makes this cast throw and ends the read
				// here.
				m_iPhotoPrivacy = (int)Registry.GetValue(m_tRegistryKeyName, "PhotoPrivacy", 0);
				m_iPhotoQuality = (int)Registry.GetValue(m_tRegistryKeyName, "PhotoQuality", 0);
				
				m_tLanguage = (string)Registry.GetValue(m_tRegistryKeyName, "Language", "");
				if(m_tLanguage == null)
					m_tLanguage = "";

				// Language and UploadUrl are only read; WriteRegistrySettings does not store them.
				m_tUploadUrl = (string)Registry.GetValue(m_tRegistryKeyName, "UploadUrl", m_tUploadUrl);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Called from MainForm_Closed; writes with the same en-us format that ReadRegistrySettings
		/// parses, and stores the prompt flag as 1 or 0 to suit that reader's Equals(1) test.
		/// </summary>
		private void WriteRegistrySettings()
		{
			CultureInfo tCultureInfo = new CultureInfo("en-us");

			Registry.SetValue(m_tRegistryKeyName, "UserName", m_tUserName);
			Registry.SetValue(m_tRegistryKeyName, "Password", m_tPassword);
			Registry.SetValue(m_tRegistryKeyName, "PhotoStoragePath", m_tPhotoStoragePath);
			Registry.SetValue(m_tRegistryKeyName, "LastValidLatitude", m_dLastValidLatitude.ToString(tCultureInfo));
			Registry.SetValue(m_tRegistryKeyName, "LastValidLongitude", m_dLastValidLongitude.ToString(tCultureInfo));
			Registry.SetValue(m_tRegistryKeyName, "PromptBillableEvents", m_bPromptBillableEvents ? 1 : 0);
			Registry.SetValue(m_tRegistryKeyName, "PhotoPrivacy", m_iPhotoPrivacy);
			Registry.SetValue(m_tRegistryKeyName, "PhotoQuality", m_iPhotoQuality);
		}

		/// <summary>
		/// Returns a 32-character lower-case hex string: the MD5 of the input's ASCII bytes is
		/// written as hex, and that hex text is hashed again the same way. Characters outside ASCII
		/// become '?' before hashing. EditMellazoAccount stores the result in place of the typed
		/// password.
		/// </summary>
		private string EncryptPassword(string tPassword)
		{
			byte[] rgbCalcHash;
			string tHash = "";
			ASCIIEncoding tAsciiEncoder = new ASCIIEncoding();
			MD5CryptoServiceProvider tMd5Provider = new MD5CryptoServiceProvider();

			rgbCalcHash = tMd5Provider.ComputeHash(tAsciiEncoder.GetBytes(tPassword));
			// {0,2:x2} writes each byte as two lower-case hex digits, e.g. 10 becomes 0a, so 16
			// digest bytes give 32 characters.
			foreach (byte bHash in rgbCalcHash) 
				tHash += string.Format("{0,2:x2}", bHash);

			// The second round hashes the hex text itself, not the raw digest bytes.
			rgbCalcHash = tMd5Provider.ComputeHash(tAsciiEncoder.GetBytes(tHash));
			tHash = "";
			foreach (byte bHash in rgbCalcHash) 
				tHash += string.Format("{0,2:x2}", bHash);

			return tHash;
		}

		/// <summary>
		/// Splits the absolute value into truncated degrees, truncated minutes and fractional
		/// seconds, and picks the hemisphere word from the sign; 10.25 gives 10° 15' 00.000'' with
		/// the north string, and -10.25 the same numbers with the south string. Zero counts as
		/// north.
		/// </summary>
		public string FormattedLatitude(double dLatitude)
		{
			CultureInfo tCi = new CultureInfo("en-us");
			string tFormattedLatitude = string.Format(tCi, "{0:0}° {1:00}' {2:00.000}'' {3}",
													  (int)Math.Abs(dLatitude),
													  ((int)(Math.Abs(dLatitude) * 60)) % 60,
													  Math.Abs(dLatitude) * 3600 % 60,
													  dLatitude >= 0 ? CaldaRa.Properties.Text.STR_mellazoRes_geo_direction_north : CaldaRa.Properties.Text.STR_mellazoRes_geo_direction_south);
			return tFormattedLatitude;
		}

		/// <summary>
		/// Same arithmetic as FormattedLatitude with the east and west strings; zero counts as
		/// east.
		/// </summary>
		public string FormattedLongitude(double dLongitude)
		{
			CultureInfo tCi = new CultureInfo("en-us");
			string tFormattedLongitude = string.Format(tCi, "{0:0}° {1:00}' {2:00.000}'' {3}",
													   (int)Math.Abs(dLongitude),
													   ((int)(Math.Abs(dLongitude) * 60)) % 60,
													   Math.Abs(dLongitude) * 3600 % 60,
													   dLongitude >= 0 ? CaldaRa.Properties.Text.STR_mellazoRes_geo_direction_east : CaldaRa.Properties.Text.STR_mellazoRes_geo_direction_west);
			return tFormattedLongitude;
		}

		/// <summary>
		/// Runs on the thread the Gps object raises events on; Invoke runs the forwarding handler
		/// on the form's thread and waits for it. The handler is copied to a local first, so a
		/// reset to null between the test and the call cannot lead to a null invoke.
		/// </summary>
		private void LocationChanged(object sender, LocationChangedEventArgs args)
		{
			System.EventHandler tEventHandler = m_tEventHandler;
			if (tEventHandler != null)
			{
				// The position stored here is replaced at once by UpdateData's own GetPosition
				// poll.
				m_tPosition = args.Position;
				this.Invoke(tEventHandler);
			}
		}

		private void StateChanged(object sender, DeviceStateChangedEventArgs args)
		{
			System.EventHandler tEventHandler = m_tEventHandler;
			if (tEventHandler != null)
			{
				// Kept for AboutMenuItem_Click, which shows the device's friendly name.
				m_tDeviceState = args.DeviceState;
				this.Invoke(tEventHandler);
			}
		}

		/// <summary>
		/// Runs on the UI thread through Invoke for both location and state events and shows either
		/// the coordinates or a waiting message in the status bar.
		/// </summary>
		private void UpdateData(object sender, System.EventArgs args)
		{
			string tGpsStatusText = CaldaRa.Properties.Text.STR_mellazoRes_gps_activated;

			// Polls the Gps object with a zero TimeSpan argument instead of using the position the
			// event carried.
			m_tPosition = m_tGps.GetPosition(new TimeSpan(0));
			if (m_tPosition != null && m_tPosition.LatitudeValid && m_tPosition.LongitudeValid)
			{
				CultureInfo tCultureInfo = new CultureInfo("en-us");

				// Example: a fix at 48.1375, 11.575 appends (48.13750, 11.57500) to the activated
				// text.
				tGpsStatusText = tGpsStatusText + " (" + m_tPosition.dblLatitude.ToString("0.00000", tCultureInfo) + ", " + m_tPosition.dblLongitude.ToString("0.00000", tCultureInfo) + ")";

				// remember last position
				m_dLastValidLatitude = m_tPosition.dblLatitude;
				// Only a fix with both parts valid updates the remembered position that photos are
				// tagged with and that is saved on close.
				m_dLastValidLongitude = m_tPosition.dblLongitude;
			}
			else
			{
				tGpsStatusText = CaldaRa.Properties.Text.STR_mellazoRes_waiting_coordinates;
			}

			// avoid flickering if the text did not change
			if (tGpsStatusText != m_tLastGpsStatusText)
				m_tLastGpsStatusText = GpsStatusBar.Text = tGpsStatusText;
		}

		/// <summary>
		/// Shows m_iPhotoQuality and m_iPhotoPrivacy as radio-style check marks, one per group. An
		/// unknown value, e.g. a quality of 7 from the registry, checks Default or Public without
		/// changing the field, so the checked item and the stored value can differ until the user
		/// picks an item.
		/// </summary>
		private void UpdateMenuItems()
		{
			switch(m_iPhotoQuality)
			{
				case 0:
					QualityDefaultMenuItem.Checked = true;
					QualityLowMenuItem.Checked = false;
					QualityMediumMenuItem.Checked = false;
					QualityHighMenuItem.Checked = false;
					break;
				case 1:
					QualityDefaultMenuItem.Checked = false;
					QualityLowMenuItem.Checked = true;
					QualityMediumMenuItem.Checked = false;
					QualityHighMenuItem.Checked = false;
					break;
				case 2:
					QualityDefaultMenuItem.Checked = false;
					QualityLowMenuItem.Checked = false;
					QualityMediumMenuItem.Checked = true;
					QualityHighMenuItem.Checked = false;
					break;
				case 3:
					QualityDefaultMenuItem.Checked = false;
					QualityLowMenuItem.Checked = false;
					QualityMediumMenuItem.Checked = false;
					QualityHighMenuItem.Checked = true;
					break;
				default:
					QualityDefaultMenuItem.Checked = true;
					QualityLowMenuItem.Checked = false;
					QualityMediumMenuItem.Checked = false;
					QualityHighMenuItem.Checked = false;
					break;
			}

			switch(m_iPhotoPrivacy)
			{
				case 0:
					PrivacyPublicMenuItem.Checked = true;
					PrivacyFriendsMenuItem.Checked = false;
					PrivacyFamilyMenuItem.Checked = false;
					PrivacyPrivateMenuItem.Checked = false;
					break;
				// The privacy codes 0, 500, 800 and 1000 must stay equal to the numbers the
				// Privacy click handlers set.
				case 500:
					PrivacyPublicMenuItem.Checked = false;
					PrivacyFriendsMenuItem.Checked = true;
					PrivacyFamilyMenuItem.Checked = false;
					PrivacyPrivateMenuItem.Checked = false;
					break;
				case 800:
					PrivacyPublicMenuItem.Checked = false;
					PrivacyFriendsMenuItem.Checked = false;
					PrivacyFamilyMenuItem.Checked = true;
					PrivacyPrivateMenuItem.Checked = false;
					break;
				case 1000:
					PrivacyPublicMenuItem.Checked = false;
					PrivacyFriendsMenuItem.Checked = false;
					PrivacyFamilyMenuItem.Checked = false;
					PrivacyPrivateMenuItem.Checked = true;
					break;
				default:
					PrivacyPublicMenuItem.Checked = true;
					PrivacyFriendsMenuItem.Checked = false;
					PrivacyFamilyMenuItem.Checked = false;
					PrivacyPrivateMenuItem.Checked = false;
					break;
			}

			// The prompt flag is passed to each PhotoForm and saved on close.
			PromptBillableActionsMenuItem.Checked = m_bPromptBillableEvents;
		}

		private void ExitMenuItem_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void MellazoAccountMenuItem_Click(object sender, System.EventArgs e)
		{
			EditMellazoAccount();
		}

		private void ActivateGpsMenuItem_Click(object sender, System.EventArgs e)
		{
			ToggleGpsActivation();
		}

		/// <summary>
		/// Reads the check mark before flipping it, so the field and the mark always end equal: a
		/// checked item gives false for both.
		/// </summary>
		private void PromptBillableActionsMenuItem_Click(object sender, System.EventArgs e)
		{
			m_bPromptBillableEvents = !PromptBillableActionsMenuItem.Checked;
			PromptBillableActionsMenuItem.Checked = m_bPromptBillableEvents;
		}

		private void HelpMenuItem_Click(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Passes the GPS device name only once a state event has supplied one, plus the byte
		/// total, then shows the About dialog modally.
		/// </summary>
		private void AboutMenuItem_Click(object sender, System.EventArgs e)
		{
			AboutForm tAboutForm = new AboutForm();
			
			// pass device information to the form
			if(m_tDeviceState != null && m_tDeviceState.FriendlyName != null)
				tAboutForm.m_tGpsHardwareInfo = m_tDeviceState.FriendlyName;

			// pass transferred bytes information to the form
			tAboutForm.m_dBytesTransferred = m_dBytesTransferred;			

			tAboutForm.ShowDialog();
		}

		/// <summary>
		/// Acts only on a single selection; the case numbers are item positions as added in
		/// InitializeComponent.
		/// </summary>
		private void MenuListView_ItemActivate(object sender, System.EventArgs e)
		{
			// selected items indices
			System.Windows.Forms.ListView.SelectedIndexCollection tSelectedIndices = MenuListView.SelectedIndices;

			// only if something was selected
			if (tSelectedIndices != null && tSelectedIndices.Count == 1)
			{
				switch(tSelectedIndices[0])
				{
					// take a new photo
					case 0:
						TakeANewPhoto();
						break;

					// select photo
					case 1:
						SelectPhoto();
						break;

					// show photos nearby
					case 2:
						ShowPhotosNearby();
						break;
						
					// visit my gallery
					case 3:
						VisitMyMellazoGallery();
						break;
						
					// visit mellazo website
					case 4:
						VisitMellazoWebsite();
						break;
				}
				
				// deselect item
				ListViewItem tListViewItem = MenuListView.Items[tSelectedIndices[0]];
				// Selection is cleared after the action returns, so the item no longer shows as
				// highlighted.
				if(tListViewItem != null)
				{
					tListViewItem.Selected = false;
				}
			}
		}

		private void TakeANewPhotoMenuItem_Click(object sender, System.EventArgs e)
		{
			TakeANewPhoto();
		}

		private void SelectPhotoMenuItem_Click(object sender, System.EventArgs e)
		{
			SelectPhoto();
		}

		private void ShowPhotosNearbyMenuItem_Click(object sender, System.EventArgs e)
		{
			ShowPhotosNearby();
		}

		private void VisitMyMellazoGalleryMenuItem_Click(object sender, System.EventArgs e)
		{
			VisitMyMellazoGallery();
		}

		private void VisitMellazoWebsiteMenuItem_Click(object sender, System.EventArgs e)
		{
			VisitMellazoWebsite();
		}

		/// <summary>
		/// Each quality handler stores its code and rebuilds all check marks; the codes must match
		/// the cases in UpdateMenuItems and in TakeANewPhoto's resolution switch.
		/// </summary>
		private void QualityDefaultMenuItem_Click(object sender, System.EventArgs e)
		{
			m_iPhotoQuality = 0;
			UpdateMenuItems();
		}

		private void QualityLowMenuItem_Click(object sender, System.EventArgs e)
		{
			m_iPhotoQuality = 1;
			UpdateMenuItems();
		}
		private void QualityMediumMenuItem_Click(object sender, System.EventArgs e)
		{
			m_iPhotoQuality = 2;
			UpdateMenuItems();
		}

		private void QualityHighMenuItem_Click(object sender, System.EventArgs e)
		{
			m_iPhotoQuality = 3;
			UpdateMenuItems();
		}

		private void PrivacyPublicMenuItem_Click(object sender, System.EventArgs e)
		{
			m_iPhotoPrivacy = 0;
			UpdateMenuItems();
		}

		private void PrivacyFriendsMenuItem_Click(object sender, System.EventArgs e)
		{
			m_iPhotoPrivacy = 500;
			UpdateMenuItems();
		}

		private void PrivacyFamilyMenuItem_Click(object sender, System.EventArgs e)
		{
			m_iPhotoPrivacy = 800;
			UpdateMenuItems();
		}

		private void PrivacyPrivateMenuItem_Click(object sender, System.EventArgs e)
		{
			m_iPhotoPrivacy = 1000;
			UpdateMenuItems();
		}

		/// <summary>
		/// Opens or closes the GPS depending on its current state, attaching or detaching the
		/// stored handlers and switching the menu label to match.
		/// </summary>
		private void ToggleGpsActivation()
		{
			if(!m_tGps.Opened)
			{
				// Set before Open so that any event raised while opening is already forwarded to
				// UpdateData.
				m_tEventHandler = new System.EventHandler(UpdateData);

				m_tGps.Open();
				m_tGps.DeviceStateChanged += m_tDeviceStateHandler;
				m_tGps.LocationChanged += m_tLocationHandler;

				ActivateGpsMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMainView_11;
			}
			else
			{
				// Cleared first, so events already in flight find no handler and are ignored.
				m_tEventHandler = null;
				m_tGps.DeviceStateChanged -= m_tDeviceStateHandler;
				m_tGps.LocationChanged -= m_tLocationHandler;
				m_tGps.Close();

				ActivateGpsMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMainView_10;
				// Resetting m_tLastGpsStatusText together with the bar keeps UpdateData's change
				// check in step after reopening.
				m_tLastGpsStatusText = GpsStatusBar.Text = CaldaRa.Properties.Text.STR_locRes_no_gps_coordinates_at_all;
			}
		}

		/// <summary>
		/// Without a live valid fix it asks to use the remembered position or stops; it then shows
		/// the camera, writes GPS EXIF tags into the captured file and opens PhotoForm on it. Any
		/// exception outside the tagging step ends in a message box.
		/// </summary>
		private void TakeANewPhoto()
		{
			try
			{
				// without current gps coordinates fall back to the last known position
				if (!m_tGps.Opened || m_tPosition == null || !m_tPosition.LatitudeValid || !m_tPosition.LongitudeValid)
				{
					// (0, 0) means no position was ever stored; otherwise the user confirms the
					// remembered one or cancels.
					if (m_dLastValidLatitude != 0 || m_dLastValidLongitude != 0)
					{
						// ask if last position can be used
						CultureInfo tCultureInfo = new CultureInfo("en-us");

						DialogResult tDialogResult = MessageBox.Show(CaldaRa.Properties.Text.STR_locRes_use_last_known_position + " (" + m_dLastValidLatitude.ToString("0.00000", tCultureInfo) + ", " + m_dLastValidLongitude.ToString("0.00000", tCultureInfo) + ")", "mellazo GPS Photo", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
						if (tDialogResult == DialogResult.Cancel)
							return;
					}
					else
					{
						MessageBox.Show(CaldaRa.Properties.Text.STR_locRes_no_gps_coordinates_at_all, "mellazo GPS Photo", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
						return;
					}
				}

				CameraCaptureDialog tCameraCaptureDialog = new CameraCaptureDialog();

				tCameraCaptureDialog.Owner = this;
				tCameraCaptureDialog.Mode = CameraCaptureMode.Still;
				tCameraCaptureDialog.StillQuality = CameraCaptureStillQuality.Default;
				// Quality code to resolution: 0 and unknown values give 1280x960, 1 gives 640x480,
				// 2 gives 1024x768 and 3 gives 1600x1200.
				switch (m_iPhotoQuality)
				{
					case 0:
						tCameraCaptureDialog.Resolution = new System.Drawing.Size(1280, 960);
						break;
					case 1:
						tCameraCaptureDialog.Resolution = new System.Drawing.Size(640, 480);
						break;
					case 2:
						tCameraCaptureDialog.Resolution = new System.Drawing.Size(1024, 768);
						break;
					case 3:
						tCameraCaptureDialog.Resolution = new System.Drawing.Size(1600, 1200);
						break;
					default:
						tCameraCaptureDialog.Resolution = new System.Drawing.Size(1280, 960);
						break;
				}

				// take a new photo
				if (tCameraCaptureDialog.ShowDialog() == DialogResult.OK && tCameraCaptureDialog.FileName.Length > 0)
				{
					// If writing the tags fails, the error is reported but the photo is still
					// passed on to PhotoForm.
					try
					{
						// add gps coordinates to the image
						Exif tExif = new Exif(tCameraCaptureDialog.FileName);

						// drop any existing EXIF GPS data
						tExif.ClearIfd(IfdType.GPS_IFD);

						// link the GPS IFD from the primary IFD
						tExif.AddTag(IfdType.IFD0, TagId.GPSIFD, TagType.LONG, new byte[4]);

						// Must add this element when storing to latitude.
						tExif.AddTag(IfdType.GPS_IFD, TagId.GPSVersionID, TagType.BYTE, new byte[] {2, 2, 0, 0});

						// Coordinates come from the remembered fields, which UpdateData keeps
						// equal to the newest valid fix, so this is the live fix when one exists
						// and the confirmed old position otherwise.
						uint uiLatitudeDegreeNumerator = (uint)Math.Abs(m_dLastValidLatitude);
						uint uiLatitudeDegreeDenominator = 1;
						uint uiLatitudeMinuteNumerator = ((((uint)(Math.Abs(m_dLastValidLatitude) * 60)) % 60));
						uint uiLatitudeMinuteDenominator = 1;
						// Each coordinate becomes three rationals: whole degrees/1, whole
						// minutes/1 and seconds in thousandths/1000. For 10.25: 10/1, then 615 %
						// 60 = 15 gives 15/1, then 36,900,000 % 60,000 = 0 gives 0/1000.
						uint uiLatitudeSecondNumerator = (((uint)(Math.Abs(m_dLastValidLatitude) * 3600 * 1000)) % 60000);
						uint uiLatitudeSecondDenominator = 1000;

						tExif.AddTag(IfdType.GPS_IFD, TagId.GPSLatitude, TagType.RATIONAL, tExif.ConvertToRational(new uint[] { uiLatitudeDegreeNumerator, uiLatitudeDegreeDenominator, uiLatitudeMinuteNumerator, uiLatitudeMinuteDenominator, uiLatitudeSecondNumerator, uiLatitudeSecondDenominator }));
						// The rationals hold only absolute values, so the sign goes into the
						// reference tag as S or N.
						tExif.AddTag(IfdType.GPS_IFD, TagId.GPSLatitudeRef, TagType.ASCII, (m_dLastValidLatitude < 0 ? tExif.ConvertToAscii("S") : tExif.ConvertToAscii("N")));

						uint uiLongitudeDegreeNumerator = (uint)Math.Abs(m_dLastValidLongitude);
						uint uiLongitudeDegreeDenominator = 1;
						uint uiLongitudeMinuteNumerator = (((uint)(Math.Abs(m_dLastValidLongitude) * 60)) % 60);
						uint uiLongitudeMinuteDenominator = 1;
						uint uiLongitudeSecondNumerator = (((uint)(Math.Abs(m_dLastValidLongitude) * 3600 * 1000)) % 60000);
						uint uiLongitudeSecondDenominator = 1000;

						tExif.AddTag(IfdType.GPS_IFD, TagId.GPSLongitude, TagType.RATIONAL, tExif.ConvertToRational(new uint[] { uiLongitudeDegreeNumerator, uiLongitudeDegreeDenominator, uiLongitudeMinuteNumerator, uiLongitudeMinuteDenominator, uiLongitudeSecondNumerator, uiLongitudeSecondDenominator }));
						tExif.AddTag(IfdType.GPS_IFD, TagId.GPSLongitudeRef, TagType.ASCII, (m_dLastValidLongitude < 0 ? tExif.ConvertToAscii("W") : tExif.ConvertToAscii("E")));

						tExif.WriteFile(null);
					}
					catch
					{
						MessageBox.Show(CaldaRa.Properties.Text.STR_mellazoRes_could_not_save_mellazo_info, "mellazo GPS Photo");
					}

					// PhotoForm gets copies of the settings and the shared Gps; after its dialog
					// closes its byte count is added to the total and it is disposed.
					PhotoForm tPhotoForm = new PhotoForm();

					// set information for storing the image
					tPhotoForm.m_tUserName = m_tUserName;
					tPhotoForm.m_tPassword = m_tPassword;
					tPhotoForm.m_tUploadUrl = m_tUploadUrl;
					tPhotoForm.m_iPrivacy = m_iPhotoPrivacy;
					tPhotoForm.m_tFileName = tCameraCaptureDialog.FileName;
					tPhotoForm.m_bPromptBillableEvents = m_bPromptBillableEvents;

					// pass gps information to the photo form
					tPhotoForm.m_dLastValidLatitude = m_dLastValidLatitude;
					tPhotoForm.m_dLastValidLongitude = m_dLastValidLongitude;
					tPhotoForm.m_tGps = m_tGps;
					
					// upload the image
					tPhotoForm.ShowDialog();

					// do some statistics
					m_dBytesTransferred += tPhotoForm.m_dBytesTransferred;
					tPhotoForm.Dispose();
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "mellazo GPS Photo");
			}
		}

		/// <summary>
		/// Lets the user pick an existing picture, starting in the remembered storage folder, and
		/// opens PhotoForm on it. The folder of the picked file is handed to PhotoForm and read
		/// back after the dialog, so whatever that form leaves there becomes the next starting
		/// folder and is saved on close.
		/// </summary>
		private void SelectPhoto()
		{
			try
			{
				SelectPictureDialog tSelectPictureDialog = new SelectPictureDialog();

				// we want to store the pictures at the same location the device is storing them
				if (m_tPhotoStoragePath != "")
					tSelectPictureDialog.InitialDirectory = m_tPhotoStoragePath;

				// select an existing photo
				if (tSelectPictureDialog.ShowDialog() == DialogResult.OK && tSelectPictureDialog.FileName.Length > 0)
				{
					PhotoForm tPhotoForm = new PhotoForm();

					// set information for storing the image
					tPhotoForm.m_tUserName = m_tUserName;
					tPhotoForm.m_tPassword = m_tPassword;
					tPhotoForm.m_tUploadUrl = m_tUploadUrl;
					tPhotoForm.m_iPrivacy = m_iPhotoPrivacy;
					tPhotoForm.m_tFileName = tSelectPictureDialog.FileName;
					tPhotoForm.m_bPromptBillableEvents = m_bPromptBillableEvents;

					// pass gps information to the photo form
					tPhotoForm.m_dLastValidLatitude = m_dLastValidLatitude;
					tPhotoForm.m_dLastValidLongitude = m_dLastValidLongitude;
					tPhotoForm.m_tGps = m_tGps;

					// remember photo storage path
					tPhotoForm.m_tPhotoStoragePath = Path.GetDirectoryName(tSelectPictureDialog.FileName);
					tPhotoForm.Owner = this;
					
					// upload the image
					tPhotoForm.ShowDialog();

					// remember photo storage path
					m_tPhotoStoragePath = tPhotoForm.m_tPhotoStoragePath;

					// do some statistics
					m_dBytesTransferred += tPhotoForm.m_dBytesTransferred;
					tPhotoForm.Dispose();
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "mellazo GPS Photo");
			}
		}

		/// <summary>
		/// Picks the live fix if there is one, otherwise the confirmed remembered position, and
		/// opens the nearby-photos page for those coordinates.
		/// </summary>
		private void ShowPhotosNearby()
		{
			try
			{
				CultureInfo tCultureInfo = new CultureInfo("en-us");

				double dCurrentLatitude = 0;
				double dCurrentLongitude = 0;

				if (m_tGps.Opened && m_tPosition != null && m_tPosition.LatitudeValid && m_tPosition.LongitudeValid)
				{
					dCurrentLatitude = m_tPosition.dblLatitude;
					dCurrentLongitude = m_tPosition.dblLongitude;
				}
				else
				{
					if (m_dLastValidLatitude != 0 || m_dLastValidLongitude != 0)
					{
						// ask if last position can be used
						DialogResult tDialogResult = MessageBox.Show(CaldaRa.Properties.Text.STR_locRes_use_last_known_position + " (" + m_dLastValidLatitude.ToString("0.00000", tCultureInfo) + ", " + m_dLastValidLongitude.ToString("0.00000", tCultureInfo) + ")", "mellazo GPS Photo", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
						if (tDialogResult == DialogResult.Cancel)
							return;

						dCurrentLatitude = m_dLastValidLatitude;
						dCurrentLongitude = m_dLastValidLongitude;
					}
					else
					{
						MessageBox.Show(CaldaRa.Properties.Text.STR_locRes_no_gps_coordinates_at_all, "mellazo GPS Photo", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
						return;
					}
				}

				// show all mellazo for a lat / lon
				Process tProcess = new Process();
				// ToString with en-us and no format keeps a dot as the decimal separator, e.g.
				// 48.1375 and -0.5 in the query.
				tProcess.StartInfo.FileName = "http://www.mellazo.example/pda/photo_list.php?latitude=" + dCurrentLatitude.ToString(tCultureInfo) + "&longitude=" + dCurrentLongitude.ToString(tCultureInfo);
				// On Unix the URL is passed as an argument to xdg-open; elsewhere Process.Start is
				// given the URL itself as the file name.
				if (Environment.OSVersion.Platform == PlatformID.Unix) { tProcess.StartInfo.Arguments = tProcess.StartInfo.FileName; tProcess.StartInfo.FileName = "xdg-open"; }
				tProcess.Start();
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "mellazo GPS Photo");
			}
		}

        /// <summary>
        /// Needs both stored credentials; if either is empty it warns and opens the account dialog
        /// instead of the page, and the user must choose the item again.
        /// </summary>
        private void VisitMyMellazoGallery()
        {
			try
			{
				// username and password must exist
				if(m_tUserName == "" || m_tPassword == "")
				{
					MessageBox.Show(CaldaRa.Properties.Text.STR_mellazoRes_my_gallery_account_incomplete, "mellazo GPS Photo", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);

					// edit credentials
					EditMellazoAccount();
					return;
				}

				Process tProcess = new Process();
				// The password in the query is the stored hash from EncryptPassword; both values
				// are escaped so that characters such as & or spaces do not break the query
				// string.
				tProcess.StartInfo.FileName = "https://www.mellazo.example/pda/photo_list.php?user=" + Uri.EscapeDataString(m_tUserName) + "&password=" + Uri.EscapeDataString(m_tPassword);
				if (Environment.OSVersion.Platform == PlatformID.Unix) { tProcess.StartInfo.Arguments = tProcess.StartInfo.FileName; tProcess.StartInfo.FileName = "xdg-open"; }
				tProcess.Start();
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "mellazo GPS Photo");
			}
		}

        /// <summary>
        /// Opens the fixed home page the same way as the other two link actions.
        /// </summary>
        private void VisitMellazoWebsite()
        {
			try
			{
				Process tProcess = new Process();
				tProcess.StartInfo.FileName = "http://www.mellazo.example";
				if (Environment.OSVersion.Platform == PlatformID.Unix) { tProcess.StartInfo.Arguments = tProcess.StartInfo.FileName; tProcess.StartInfo.FileName = "xdg-open"; }
				tProcess.Start();
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "mellazo GPS Photo");
			}
		}

		/// <summary>
		/// Shows the account dialog seeded with the stored user name and password hash and stores
		/// the results only when the user confirms with OK.
		/// </summary>
		private void EditMellazoAccount()
		{
			try
			{
				AccountForm tAccountForm = new AccountForm();

				// fill in existing username and password
				tAccountForm.m_tUserName = m_tUserName;
				tAccountForm.m_tPassword = m_tPassword;

				tAccountForm.Owner = this;
				DialogResult tDialogResult = tAccountForm.ShowDialog();
				// The dialog holds the stored hash, so an untouched field compares equal and is
				// not hashed again; any edit, even to empty, is replaced by its 32-character hash.
				// Cancel keeps both stored values.
				if (tDialogResult == DialogResult.OK)
				{
					// remember username
					m_tUserName = tAccountForm.m_tUserName;
					
					// remember password only id it was changed
					if (tAccountForm.m_tPassword != m_tPassword)
						m_tPassword = EncryptPassword(tAccountForm.m_tPassword);
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "mellazo GPS Photo");
			}
		}

		#endregion mellazo GPS Photo implementation
	}
}
