using System;
using System.Text;

namespace CodeProject.Win32API.Hook {
	/// <summary>
	/// An Event Arguments structure that contains
	/// information about a CBT hook event.
	/// </summary>
	public class CbtEventArgs : EventArgs
	{
		public IntPtr wParam;
		public IntPtr lParam;
        public String className;
		public Boolean IsDialog;

        internal CbtEventArgs(IntPtr wParam,IntPtr lParam)
		{
			this.wParam = wParam;
			this.lParam = lParam;

            System.Text.StringBuilder sbClassName = new System.Text.StringBuilder();
            // The capacity matches the 256-character limit passed to GetClassName.
            sbClassName.Capacity = 256;

            USER32.GetClassName(wParam,sbClassName,256);
            this.className = sbClassName.ToString();
            // #32770 is the Win32 class name of standard dialog boxes.
            this.IsDialog = (this.className == "#32770");

		}
	}
}
