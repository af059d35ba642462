// Stand-in for Plugin.Badge: the attached badge text of a tab page; nothing is drawn.
using Xamarin.Forms;

namespace Plugin.Badge.Abstractions
{
	public static class TabBadge
	{
		public static readonly BindableProperty BadgeTextProperty =
			BindableProperty.CreateAttached("BadgeText", typeof(string), typeof(TabBadge), default(string));
	}
}
