#pragma warning disable 1591
//------------------------------------------------------------------------------
// Resource ids of Resources/, numbered as aapt numbers them. Kept with the project as Xamarin.Android keeps it.
//------------------------------------------------------------------------------

namespace SKeeperMama.Droid
{
	public partial class Resource
	{
		public partial class Drawable
		{
			// aapt resource value: 0x7F020000
			public const int icon = 2130837504;
		}

		public partial class Style
		{
			// aapt resource value: 0x7F030000
			public const int MainTheme = 2130903040;
			// aapt resource value: 0x7F030001
			public const int StartUpAppTheme = 2130903041;
		}
	}
}
