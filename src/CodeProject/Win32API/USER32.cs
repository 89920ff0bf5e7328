using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CodeProject.Win32API {
	/// <summary>
	/// Calls into user32.dll, so Windows only.
	/// </summary>
	public class USER32
	{
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
	}
}
