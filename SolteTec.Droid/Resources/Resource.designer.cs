#pragma warning disable 1591
[assembly: global::Android.Runtime.ResourceDesignerAttribute("SolteTec.Droid.Resource", IsApplication=true)]

namespace SolteTec.Droid
{
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource
	{
		public partial class Drawable
		{
			public const int icon = 2130837504;
			public const int no_checked = 2130837505;
			public const int notification = 2130837506;
			public const int yes_checked = 2130837507;
		}

		public partial class Layout
		{
			public const int Tabbar = 2130903040;
			public const int Toolbar = 2130903041;
		}

		public partial class Style
		{
			public const int MyTheme_Main = 2131034112;
			public const int MyTheme_Splash = 2131034113;
		}
	}
}
