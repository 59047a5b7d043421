using System;
using System.Windows.Forms;

namespace Galdezo.UserHost
{
	/// <summary>
	/// A common dialog that allows choosing icons from a file.
	/// </summary>
	public class IconPickerDialog : CommonDialog
	{
        /// <summary>
        /// Get or set the icon file.
        /// </summary>
        public string FileName { get; set; }

		/// <summary>
		/// Get or set the icon index.
		/// </summary>
		public int Index { get; set; }
		
		/// <summary>
		/// Resets the properties to their default values.
		/// </summary>
		public override void Reset()
		{
		}
		
        /// <summary>
        /// Show the icon picker.
        /// </summary>
        /// <param name="hwndOwner">The owner window.</param>
        /// <returns>True if an icon was chosen.</returns>
		protected override bool RunDialog(IntPtr hwndOwner)
		{
			var sb = new System.Text.StringBuilder(FileName, 260) { Capacity = 260 };
			var iIndex = Index;

			var retval = NativeMethods.PickIconDlg(hwndOwner, sb, sb.Capacity, ref iIndex);
			if (retval == 1)
			{
				FileName = sb.ToString();
				Index = iIndex;
			}
			else return false;

			return true;
		}
	}
}
