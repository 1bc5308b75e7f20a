// Stand-in for Microsoft.WindowsCE.Forms (.NET Compact Framework): the soft keyboard (InputPanel)
// and the device's hardware buttons (HardwareButton). A desktop has neither; these keep the
// program's code running and do nothing on the screen.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
	public enum HardwareKeys
	{
		ApplicationKey6 = 0xC6
	}

	public class HardwareButton
	{
		public Control AssociatedControl { get; set; }

		public HardwareKeys HardwareKey { get; set; }
	}

	public class InputPanel
	{
		private bool m_bEnabled;

		public event EventHandler EnabledChanged;

		public bool Enabled
		{
			get { return m_bEnabled; }
			set
			{
				if (m_bEnabled == value)
					return;
				m_bEnabled = value;
				if (EnabledChanged != null)
					EnabledChanged(this, EventArgs.Empty);
			}
		}
	}
}
