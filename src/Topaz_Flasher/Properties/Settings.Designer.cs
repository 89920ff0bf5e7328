using System.Runtime.CompilerServices;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.CodeDom.Compiler;

namespace Topaz_Flasher.Properties
{
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {

		private static Settings defaultInstance = (Settings)Synchronized(new Settings());
		public static Settings Default
		{
			get
			{
				return defaultInstance;
			}
		}

		[DefaultSettingValue("False"), UserScopedSetting, DebuggerNonUserCode]
		public bool VerifyFlash
		{
			get
			{
				return (bool)this["VerifyFlash"];
			}
			set
			{
				this["VerifyFlash"] = value;
			}
		}

		[DefaultSettingValue(""), UserScopedSetting, DebuggerNonUserCode]
		public string XLDR
		{
			get
			{
				return (string)this["XLDR"];
			}
			set
			{
				this["XLDR"] = value;
			}
		}

		[DefaultSettingValue(""), UserScopedSetting, DebuggerNonUserCode]
		public string EBOOT
		{
			get
			{
				return (string)this["EBOOT"];
			}
			set
			{
				this["EBOOT"] = value;
			}
		}

		[DefaultSettingValue(""), UserScopedSetting, DebuggerNonUserCode]
		public string NK
		{
			get
			{
				return (string)this["NK"];
			}
			set
			{
				this["NK"] = value;
			}
		}

		[DefaultSettingValue("False"), UserScopedSetting, DebuggerNonUserCode]
		public bool UseRTK
		{
			get
			{
				return (bool)this["UseRTK"];
			}
			set
			{
				this["UseRTK"] = value;
			}
		}

		[DefaultSettingValue(""), UserScopedSetting, DebuggerNonUserCode]
		public string RTK
		{
			get
			{
				return (string)this["RTK"];
			}
			set
			{
				this["RTK"] = value;
			}
		}

		[DefaultSettingValue("True"), UserScopedSetting, DebuggerNonUserCode]
		public bool FlashXLDR
		{
			get
			{
				return (bool)this["FlashXLDR"];
			}
			set
			{
				this["FlashXLDR"] = value;
			}
		}

		[DefaultSettingValue("True"), UserScopedSetting, DebuggerNonUserCode]
		public bool FlashEBOOT
		{
			get
			{
				return (bool)this["FlashEBOOT"];
			}
			set
			{
				this["FlashEBOOT"] = value;
			}
		}

		[DefaultSettingValue("True"), UserScopedSetting, DebuggerNonUserCode]
		public bool FlashNK
		{
			get
			{
				return (bool)this["FlashNK"];
			}
			set
			{
				this["FlashNK"] = value;
			}
		}

		[DefaultSettingValue(""), UserScopedSetting, DebuggerNonUserCode]
		public string CustomFile
		{
			get
			{
				return (string)this["CustomFile"];
			}
			set
			{
				this["CustomFile"] = value;
			}
		}

		[DefaultSettingValue("0"), UserScopedSetting, DebuggerNonUserCode]
		public uint Address
		{
			get
			{
				return (uint)this["Address"];
			}
			set
			{
				this["Address"] = value;
			}
		}

		[DefaultSettingValue("False"), UserScopedSetting, DebuggerNonUserCode]
		public bool FlashCustom
		{
			get
			{
				return (bool)this["FlashCustom"];
			}
			set
			{
				this["FlashCustom"] = value;
			}
		}

		[DefaultSettingValue("False"), UserScopedSetting, DebuggerNonUserCode]
		public bool BISwap
		{
			get
			{
				return (bool)this["BISwap"];
			}
			set
			{
				this["BISwap"] = value;
			}
		}

		[DefaultSettingValue("0"), UserScopedSetting, DebuggerNonUserCode]
		public byte BootSource
		{
			get
			{
				return (byte)this["BootSource"];
			}
			set
			{
				this["BootSource"] = value;
			}
		}

		[DefaultSettingValue(""), UserScopedSetting, DebuggerNonUserCode]
		public string Splash
		{
			get
			{
				return (string)this["Splash"];
			}
			set
			{
				this["Splash"] = value;
			}
		}

		[DefaultSettingValue("False"), UserScopedSetting, DebuggerNonUserCode]
		public bool FlashSplash
		{
			get
			{
				return (bool)this["FlashSplash"];
			}
			set
			{
				this["FlashSplash"] = value;
			}
		}

		[DefaultSettingValue("800, 480"), UserScopedSetting, DebuggerNonUserCode]
		public Size LCDSize
		{
			get
			{
				return (Size)this["LCDSize"];
			}
			set
			{
				this["LCDSize"] = value;
			}
		}
	}
}
