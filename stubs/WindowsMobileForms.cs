// Stand-in for Microsoft.WindowsMobile.Forms (Windows Mobile 5/6).
// CameraCaptureDialog stands in for the device's camera: ShowDialog writes a new blank JPEG of the
// requested Resolution into the user's pictures folder and returns OK with its FileName.
// SelectPictureDialog is a working replacement that hands on to the desktop's OpenFileDialog.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.WindowsMobile.Forms
{
	public enum CameraCaptureMode
	{
		Still = 0
	}

	public enum CameraCaptureStillQuality
	{
		Default = 0
	}

	public class CameraCaptureDialog
	{
		public Control Owner { get; set; }

		public CameraCaptureMode Mode { get; set; }

		public CameraCaptureStillQuality StillQuality { get; set; }

		public Size Resolution { get; set; }

		public string FileName { get; private set; } = "";

		public DialogResult ShowDialog()
		{
			string tFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
			Directory.CreateDirectory(tFolder);

			string tFileName;
			int iCount = 0;
			do
			{
				tFileName = Path.Combine(tFolder, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + iCount++ + ".jpg");
			}
			while (File.Exists(tFileName));

			using (Bitmap tBitmap = new Bitmap(Resolution.Width, Resolution.Height))
			{
				using (Graphics tGraphics = Graphics.FromImage(tBitmap))
					tGraphics.Clear(Color.White);
				tBitmap.Save(tFileName, ImageFormat.Jpeg);
			}

			FileName = tFileName;
			return DialogResult.OK;
		}
	}

	public class SelectPictureDialog
	{
		public string InitialDirectory { get; set; } = "";

		public string FileName { get; private set; } = "";

		public DialogResult ShowDialog()
		{
			using (OpenFileDialog tDialog = new OpenFileDialog())
			{
				tDialog.Filter = "JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg;*.JPG;*.JPEG";
				// the device opens the pictures folder where no folder is given
				string tFolder = InitialDirectory;
				if (!Directory.Exists(tFolder))
					tFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
				if (!Directory.Exists(tFolder))
					tFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				tDialog.InitialDirectory = tFolder;

				DialogResult tDialogResult = tDialog.ShowDialog();
				if (tDialogResult == DialogResult.OK)
					FileName = tDialog.FileName;
				return tDialogResult;
			}
		}
	}
}
