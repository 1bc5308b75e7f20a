/*
 * Tests the upload from the photo screen against a real HTTP exchange. PhotoServer starts a Python
 * script as a child process and takes its address from the first line it prints. Settings then
 * rewrites the registry settings to point there, with a user, a hashed password, a privacy value
 * and the prompt switch. Upload picks a photo from the main window and, on the photo screen,
 * queues each handler set just before clicking the upload item, so the modal forms of that upload
 * take those handlers in order. Results are checked in the server's folder and in Ui.m_tMessages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CaldaRa.Tests
{
	public class UploadTests
	{
		private const string m_tKey = "HKEY_LOCAL_MACHINE\\Software\\mellazo\\mellazo GPS Photo";
		private static readonly string m_tFolder = Path.Combine(Ui.m_tFolder, "upload");

		/// <summary>The photo service stand-in (stubs/photo_server.py) on a free port of this machine.</summary>
		private sealed class PhotoServer : IDisposable
		{
			/// <summary>
			/// Each server gets a fresh folder named by a GUID, so photos stored by earlier servers
			/// never count.
			/// </summary>
			public readonly string m_tFolder = Path.Combine(Ui.m_tFolder, "server-" + Guid.NewGuid().ToString("N"));
			public readonly string m_tUrl;
			private readonly Process m_tProcess;

			public PhotoServer(string tAccounts)
			{
				string tRoot = AppDomain.CurrentDomain.BaseDirectory;
				// Walks up from the test binaries until the script is found; TrimEnd is needed
				// because Path.GetDirectoryName of a path ending in '/' returns the same
				// directory, and the loop would then never end.
				while (!File.Exists(Path.Combine(tRoot, "stubs", "photo_server.py")))
					tRoot = Path.GetDirectoryName(tRoot.TrimEnd('/'));
				// -u makes Python's output unbuffered, so the first line can be read at once;
				// accounts are space-separated user:password pairs.
				ProcessStartInfo tStartInfo = new ProcessStartInfo("python3", "-u \"" + Path.Combine(tRoot, "stubs", "photo_server.py") + "\" 0 \"" + m_tFolder + "\" " + tAccounts);
				tStartInfo.UseShellExecute = false;
				tStartInfo.RedirectStandardOutput = true;
				m_tProcess = Process.Start(tStartInfo);
				string tFirstLine = m_tProcess.StandardOutput.ReadLine();
				// The fourth space-separated word of that first line, without its trailing comma,
				// is taken as host and port.
				m_tUrl = "http://" + tFirstLine.Split(' ')[3].TrimEnd(',') + "/photo_upload_client.php";
			}

			public void Dispose()
			{
				// Waiting for the exit ensures this server is gone before the next test starts
				// one.
				m_tProcess.Kill();
				m_tProcess.WaitForExit();
			}
		}

		/// <summary>
		/// Clears earlier settings and the fix, then stores the password as MainFormTests.Hash of
		/// tPassword, so passing "wrong" does not match the account given to the server.
		/// </summary>
		private static void Settings(PhotoServer tServer, string tPassword, int iPrivacy, int iPromptBillable)
		{
			Ui.ClearSettings();
			Ui.SetFix(null);
			Registry.SetValue(m_tKey, "UploadUrl", tServer.m_tUrl);
			Registry.SetValue(m_tKey, "UserName", "alice");
			Registry.SetValue(m_tKey, "Password", MainFormTests.Hash(tPassword));
			Registry.SetValue(m_tKey, "PhotoPrivacy", iPrivacy);
			Registry.SetValue(m_tKey, "PromptBillableEvents", iPromptBillable);
		}

		/// <summary>Selects the photo in the main window and, on the photo screen, uploads it once for each handler set.</summary>
		private static void Upload(MainForm tMainForm, string tPhoto, params Action<Form>[][] tUploads)
		{
			// A handler set is queued only when its own click comes, so forms from one upload
			// cannot take the next upload's answers; an empty set means that upload must open no
			// modal form. Closing the photo screen afterwards lets the main window's click return.
			Ui.Answer(Ui.Pick(tPhoto, new List<string>()), tForm =>
			{
				foreach (Action<Form>[] tHandlers in tUploads)
				{
					Ui.Answer(tHandlers);
					Ui.Click(tForm, "UploadToMellazoMenuItem");
				}
				tForm.Close();
			});
			Ui.Click(tMainForm, "SelectPhotoMenuItem");
		}

		[Fact]
		public void UploadStoresThePhotoWithItsPrivacyPositionAndCaption()
		{
			Ui.Run(() =>
			{
				using (PhotoServer tServer = new PhotoServer("alice:secret bob:other"))
				{
					Settings(tServer, "secret", 800, 1);
					string tPhoto = Ui.MakeJpeg(Path.Combine(m_tFolder, "oldtown.jpg"), 1000, 1000, Color.Orange, true);
					File.WriteAllText(tPhoto + ".loc", "50.0875\n14.421\nOld town\n");
					string tLabel = null;
					int iProgress = 0;
					MainForm tMainForm = Ui.StartMain();
					// With the prompt switched on, the first upload is answered No and the second
					// Yes; OnUploadWindow marks the handler, so the upload window, which may close
					// on its own, takes it.
					Upload(tMainForm, tPhoto, new Action<Form>[] { Ui.Press("No") }, new Action<Form>[] { Ui.Press("Yes"), Ui.OnUploadWindow(tForm =>
					{
						tLabel = Ui.Text(tForm, "UploadLabel");
						ProgressBar tProgressBar = Ui.Get<ProgressBar>(tForm, "UploadProgressBar");
						// Records the highest progress seen until the window hides.
						Ui.WaitFor(() =>
						{
							iProgress = Math.Max(iProgress, tProgressBar.Value);
							return !tForm.Visible;
						});
					}) });
					Assert.Equal("Uploading to mellazo (family)...", tLabel);
					Assert.True(iProgress >= 1000, "progress " + iProgress);

					string[] tStored = Directory.GetFiles(tServer.m_tFolder, "*.jpg");
					// A single stored photo also shows that the upload answered No stored nothing.
					Assert.Single(tStored);
					Assert.Equal(File.ReadAllBytes(tPhoto), File.ReadAllBytes(tStored[0]));
					// The server writes the sent fields beside the photo: privacy from the
					// settings, and position and caption from the .loc file.
					Assert.Equal(new[] { "privacy=800", "latitude=50.0875", "longitude=14.421", "comment=Old town" },
						File.ReadAllLines(Path.ChangeExtension(tStored[0], ".txt")));

					string tTransferred = null;
					Ui.Answer(tForm =>
					{
						tTransferred = Ui.Text(tForm, "BytesTransferredLabel");
						tForm.Close();
					});
					Ui.Click(tMainForm, "AboutMenuItem");
					long lKiB = new FileInfo(tPhoto).Length / 1024;
					// The About window's byte count, stripped of its unit and thousands
					// separators, must equal the file's whole KiB or one more: a 250,000-byte file
					// gives 244, so 244 or 245 passes.
					Assert.InRange(int.Parse(tTransferred.Replace(" KiB", "").Replace(",", "")), lKiB, lKiB + 1);
					tMainForm.Close();
				}
			});
		}

		[Fact]
		public void ServerErrorsBecomeTheirMessages()
		{
			Ui.Run(() =>
			{
				using (PhotoServer tServer = new PhotoServer("alice:secret"))
				{
					string tPhoto = Ui.MakeJpeg(Path.Combine(m_tFolder, "errors.jpg"), 200, 100, Color.Purple);
					string tNoJpeg = Path.Combine(m_tFolder, "nojpeg.jpg");
					using (Bitmap tBitmap = new Bitmap(20, 20))
						tBitmap.Save(tNoJpeg, ImageFormat.Png);

					Settings(tServer, "wrong", 0, 0);
					MainForm tMainForm = Ui.StartMain();
					Upload(tMainForm, tPhoto, new[] { Ui.Press("OK") });
					tMainForm.Close();

					Settings(tServer, "secret", 0, 0);
					tMainForm = Ui.StartMain();
					// The same photo twice: the first upload succeeds with no modal form, the
					// second is refused as a duplicate.
					Upload(tMainForm, tPhoto, new Action<Form>[0], new[] { Ui.Press("OK") });
					// A PNG saved under a .jpg name.
					Upload(tMainForm, tNoJpeg, new[] { Ui.Press("OK") });
					Directory.Delete(tServer.m_tFolder, true);
					// A file placed where the storage folder was makes storing fail.
					File.WriteAllText(tServer.m_tFolder, "");
					Upload(tMainForm, Ui.MakeJpeg(Path.Combine(m_tFolder, "unstored.jpg"), 50, 50, Color.Pink), new[] { Ui.Press("OK") });
					tMainForm.Close();

					Assert.Equal(new[] { "Wrong user name or password.", "This photo has already been uploaded.",
						"The photo is not a JPEG file.", "The photo could not be stored on the server." }, Ui.m_tMessages);
				}

				// a server that passes the check request and then resets the connection of the upload
				TcpListener tListener = new TcpListener(IPAddress.Loopback, 0);
				tListener.Start();
				new Thread(() =>
				{
					for (;;)
					{
						Socket tSocket = tListener.AcceptSocket();
						string tRequest = "";
						byte[] tBuffer = new byte[4096];
						// Starting at 1 only enters the loop, which reads until the blank line
						// that ends the headers or until Receive returns 0 because the peer
						// closed.
						int iRead = 1;
						while (!tRequest.Contains("\r\n\r\n") && iRead > 0)
							tRequest += Encoding.ASCII.GetString(tBuffer, 0, iRead = tSocket.Receive(tBuffer));
						// The check request is a GET and gets a short 200 reply; any other
						// request, here the upload, is closed with a zero linger, which resets the
						// connection instead of closing it normally.
						if (tRequest.StartsWith("GET"))
							tSocket.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok"));
						else
							tSocket.LingerState = new LingerOption(true, 0);
						tSocket.Close();
					}
				}) { IsBackground = true }.Start();
				// The settings from the last Settings call still apply; only the address changes.
				Registry.SetValue(m_tKey, "UploadUrl", "http://" + tListener.LocalEndpoint + "/photo_upload_client.php");
				// Drops the earlier messages, so only the message caused by the reset is counted.
				Ui.m_tMessages.Clear();
				MainForm tResetMainForm = Ui.StartMain();
				Upload(tResetMainForm, Ui.MakeJpeg(Path.Combine(m_tFolder, "reset.jpg"), 50, 50, Color.Pink), new[] { Ui.Press("OK") });
				tResetMainForm.Close();
				Assert.Single(Ui.m_tMessages);
			});
		}

		[Fact]
		public void AbortStopsTheUpload()
		{
			Ui.Run(() =>
			{
				using (PhotoServer tServer = new PhotoServer("alice:secret"))
				{
					Settings(tServer, "secret", 0, 0);
					// A 2000 x 2000 noise JPEG is large, so the upload is still running when
					// progress reaches 1000 and Abort is pressed.
					string tPhoto = Ui.MakeJpeg(Path.Combine(m_tFolder, "large.jpg"), 2000, 2000, Color.Black, true);
					MainForm tMainForm = Ui.StartMain();
					Upload(tMainForm, tPhoto, new Action<Form>[] { Ui.OnUploadWindow(tForm =>
					{
						ProgressBar tProgressBar = Ui.Get<ProgressBar>(tForm, "UploadProgressBar");
						Ui.WaitFor(() => tProgressBar.Value >= 1000);
						Ui.Get<Button>(tForm, "UploadAbortButton").PerformClick();
						Assert.False(tForm.Visible);
					}) });
					tMainForm.Close();
					Assert.Empty(Directory.GetFiles(tServer.m_tFolder, "*.jpg"));
				}
			});
		}
	}
}
