using _123Helpers;
using Xamarin.Forms;

namespace _velreRia.Views
{
	/// <summary>
	/// Button showing an image above its text
	/// </summary>
	public class _123ImageButton : ButtonExt
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="text">Button text.</param>
		/// <param name="image">Image shown on the button.</param>
		public _123ImageButton(string text, string image = "")
		{
			Text = text;
			// The empty default image gives an image source with no file.
			ImageSource = image;
			MinimumWidthRequest = 10;
			// Image above the text, with a 2-unit gap on phones and 5 on other idioms.
			ContentLayout = new ButtonContentLayout(ButtonContentLayout.ImagePosition.Top, Device.Idiom == TargetIdiom.Phone ? 2 : 5);
			Style = SharedStyles.GetStyle(SharedStylesEnum.Button);
		}
	}
}
