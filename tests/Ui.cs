using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CaldaRa.Tests
{
	/// <summary>
	/// Drives the program's own forms in this process, as the program joins them: each test runs on
	/// a UI thread of its own, and the modal forms that the program opens (message boxes, dialogs)
	/// are answered by the test's handlers, in order, so that no test waits on one.
	/// </summary>
	internal static class Ui
	{
		public static readonly string m_tFolder;
		public static readonly string m_tGpsFile;
		public static readonly string m_tOpenedFile;
		public static readonly List<string> m_tMessages = new List<string>();

		private static readonly Queue<Action<Form>> m_tHandlers = new Queue<Action<Form>>();
		private static readonly List<Form> m_tAnswered = new List<Form>();
		private static readonly List<Action<Form>> m_tUploadWindowHandlers = new List<Action<Form>>();
		private static Exception m_tError;
		[ThreadStatic]
		private static Form m_tNudgeForm;

		static Ui()
		{
			foreach (string tOldFolder in Directory.GetDirectories(Path.GetTempPath(), "caldara-tests-*"))
				Directory.Delete(tOldFolder, true);
			m_tFolder = Path.Combine(Path.GetTempPath(), "caldara-tests-" + Process.GetCurrentProcess().Id);
			Directory.CreateDirectory(m_tFolder);
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(m_tFolder, "registry"));
			m_tGpsFile = Path.Combine(m_tFolder, "gps.txt");
			Environment.SetEnvironmentVariable("CALDARA_GPS_FILE", m_tGpsFile);

			// a test's own xdg-open, first on PATH, writes down the address that it is handed
			m_tOpenedFile = Path.Combine(m_tFolder, "opened.txt");
			string tBin = Directory.CreateDirectory(Path.Combine(m_tFolder, "bin")).FullName;
			File.WriteAllText(Path.Combine(tBin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + m_tOpenedFile + "'\n");
			Process.Start("chmod", "+x " + Path.Combine(tBin, "xdg-open")).WaitForExit();
			Environment.SetEnvironmentVariable("PATH", tBin + ":" + Environment.GetEnvironmentVariable("PATH"));

		}

		/// <summary>Runs a test on a UI thread of its own; fails where it would hang.</summary>
		public static void Run(Action tTest)
		{
			m_tHandlers.Clear();
			m_tUploadWindowHandlers.Clear();
			m_tAnswered.Clear();
			m_tMessages.Clear();
			m_tError = null;
			File.Delete(m_tOpenedFile);
			Exception tError = null;
			Thread tThread = new Thread(() =>
			{
				Application.ThreadException += (sender, e) =>
				{
					if (m_tError == null)
						m_tError = e.Exception;
				};
				System.Windows.Forms.Timer tTimer = new System.Windows.Forms.Timer();
				tTimer.Interval = 50;
				tTimer.Tick += AnswerModalForm;
				tTimer.Start();
				try
				{
					tTest();
				}
				catch (Exception e)
				{
					tError = e;
				}
				tTimer.Dispose();
				if (m_tNudgeForm != null)
					m_tNudgeForm.Dispose();
				m_tNudgeForm = null;
				foreach (Form tForm in OpenForms())
					tForm.Close();
			});
			tThread.IsBackground = true;
			tThread.Start();
			if (!tThread.Join(120000))
				throw new TimeoutException("the test hung after the messages: " + string.Join(" / ", m_tMessages) + " " + m_tError);
			if (m_tError != null)
				ExceptionDispatchInfo.Capture(m_tError).Throw();
			if (tError != null)
				ExceptionDispatchInfo.Capture(tError).Throw();
			if (m_tHandlers.Count != 0)
				throw new Exception(m_tHandlers.Count + " expected modal form(s) never opened");
		}

		/// <summary>The next modal forms that the program opens go to these handlers, in order.</summary>
		public static void Answer(params Action<Form>[] tHandlers)
		{
			foreach (Action<Form> tHandler in tHandlers)
				m_tHandlers.Enqueue(tHandler);
		}

		/// <summary>
		/// A handler for the upload window. The upload window closes by itself, often before it is
		/// answered, so it gets a handler only where the next one is made by this.
		/// </summary>
		public static Action<Form> OnUploadWindow(Action<Form> tHandler)
		{
			m_tUploadWindowHandlers.Add(tHandler);
			return tHandler;
		}

		/// <summary>A handler that notes a message box's text and presses one of its buttons.</summary>
		public static Action<Form> Press(string tButton)
		{
			return tForm =>
			{
				lock (m_tMessages)
					m_tMessages.Add((string)Get<object>(tForm, "msgbox_text"));
				foreach (Control tControl in tForm.Controls)
				{
					if (tControl is Button && tControl.Text.Replace("&", "") == tButton)
					{
						((Button)tControl).PerformClick();
						return;
					}
				}
				throw new Exception("no button " + tButton + " on " + tForm.Text);
			};
		}

		/// <summary>
		/// A handler for the picture picker: notes the folder it opens in and picks the file.
		/// </summary>
		public static Action<Form> Pick(string tFileName, List<string> tOpenedIn)
		{
			return tForm =>
			{
				FileDialog tDialog = Get<FileDialog>(tForm, "owner");
				tOpenedIn.Add(tDialog.InitialDirectory);
				// Mono's file dialog deadlocks when it closes while its thread still makes thumbnails
				Pump(1000);
				Get<ComboBox>(tDialog, "fileNameComboBox").Text = tFileName;
				Get<Button>(tDialog, "openSaveButton").PerformClick();
			};
		}

		/// <summary>Writes a JPEG of one colour, or of noise, which makes a large file.</summary>
		public static string MakeJpeg(string tFileName, int iWidth, int iHeight, Color tColor, bool bNoise = false)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(tFileName));
			using (Bitmap tBitmap = new Bitmap(iWidth, iHeight))
			{
				using (Graphics tGraphics = Graphics.FromImage(tBitmap))
					tGraphics.Clear(tColor);
				if (bNoise)
				{
					BitmapData tData = tBitmap.LockBits(new Rectangle(0, 0, iWidth, iHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
					byte[] tNoise = new byte[tData.Stride * iHeight];
					new Random(1).NextBytes(tNoise);
					System.Runtime.InteropServices.Marshal.Copy(tNoise, 0, tData.Scan0, tNoise.Length);
					tBitmap.UnlockBits(tData);
				}
				tBitmap.Save(tFileName, ImageFormat.Jpeg);
			}
			return tFileName;
		}

		private static void AnswerModalForm(object sender, EventArgs e)
		{
			foreach (Form tForm in OpenForms())
			{
				if (!tForm.Modal || !tForm.Visible)
					continue;
				if (m_tAnswered.Contains(tForm))
				{
					if (tForm.InvokeRequired)
						Nudge();
					continue;
				}
				m_tAnswered.Add(tForm);
				if (tForm is UploadForm && (m_tHandlers.Count == 0 || !m_tUploadWindowHandlers.Contains(m_tHandlers.Peek())))
					continue;
				Action<Form> tHandler = m_tHandlers.Count > 0 ? m_tHandlers.Dequeue() : null;
				// the handler runs from the form's message loop, so that it may open modal forms too
				tForm.BeginInvoke((MethodInvoker)delegate
				{
					try
					{
						if (tHandler == null)
							throw new Exception("unexpected modal form " + tForm.GetType().Name + ": " + (tForm.GetType().Name == "MessageBoxForm" ? Get<object>(tForm, "msgbox_text") : tForm.Text));
						tHandler(tForm);
					}
					catch (Exception tException)
					{
						if (m_tError == null)
							m_tError = tException;
						tForm.Close();
					}
				});
			}
		}

		/// <summary>
		/// Mono wakes only one of the threads that wait in a message loop for an invoke from another
		/// thread, and another thread's message box (the upload thread's) waits for X events alone:
		/// this makes an X event while this thread waits elsewhere, so that the other thread takes it.
		/// </summary>
		private static void Nudge()
		{
			if (m_tNudgeForm == null)
			{
				m_tNudgeForm = new Form();
				m_tNudgeForm.StartPosition = FormStartPosition.Manual;
				m_tNudgeForm.ShowInTaskbar = false;
				m_tNudgeForm.Bounds = new Rectangle(-50, -50, 10, 10);
				m_tNudgeForm.Show();
			}
			m_tNudgeForm.Left = m_tNudgeForm.Left == -50 ? -51 : -50;
			// setting a cursor flushes the X requests, so the move's event comes now
			m_tNudgeForm.Cursor = m_tNudgeForm.Cursor == Cursors.Hand ? Cursors.Default : Cursors.Hand;
			Thread.Sleep(100);
		}

		private static Form[] OpenForms()
		{
			Form[] tForms = new Form[Application.OpenForms.Count];
			((System.Collections.ICollection)Application.OpenForms).CopyTo(tForms, 0);
			return tForms;
		}

		/// <summary>Pumps the UI thread's messages until the condition holds.</summary>
		public static void WaitFor(Func<bool> tCondition)
		{
			DateTime tEnd = DateTime.Now.AddSeconds(20);
			while (!tCondition())
			{
				if (DateTime.Now > tEnd)
					throw new TimeoutException("condition not met");
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		public static void Pump(int iMilliseconds)
		{
			DateTime tEnd = DateTime.Now.AddMilliseconds(iMilliseconds);
			WaitFor(() => DateTime.Now > tEnd);
		}

		public static T Get<T>(object tObject, string tName)
		{
			for (Type tType = tObject.GetType(); tType != null; tType = tType.BaseType)
			{
				FieldInfo tField = tType.GetField(tName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
				if (tField != null)
					return (T)tField.GetValue(tObject);
			}
			throw new MissingFieldException(tObject.GetType().Name, tName);
		}

		public static string Text(object tForm, string tControl)
		{
			return Get<Control>(tForm, tControl).Text;
		}

		public static void Click(object tForm, string tMenuItem)
		{
			Get<MenuItem>(tForm, tMenuItem).PerformClick();
		}

		/// <summary>Puts a fix into the GPS stand-in's file, or takes it away (null).</summary>
		public static void SetFix(string tFix)
		{
			if (tFix == null)
				File.Delete(m_tGpsFile);
			else
				File.WriteAllText(m_tGpsFile, tFix + "\n");
		}

		/// <summary>Clears the program's registry settings, as on a first start.</summary>
		public static void ClearSettings()
		{
			Registry.LocalMachine.DeleteSubKeyTree("Software\\mellazo", false);
		}

		/// <summary>Starts the main window as Program does and waits for its first GPS status.</summary>
		public static MainForm StartMain()
		{
			MainForm tMainForm = new MainForm();
			tMainForm.Show();
			WaitFor(() => Text(tMainForm, "GpsStatusBar") != "");
			return tMainForm;
		}

		public static string[] Opened()
		{
			return File.Exists(m_tOpenedFile) ? File.ReadAllLines(m_tOpenedFile) : new string[0];
		}
	}
}
