/*
 * Round, centred image button that draws one font glyph in the accent colour at BaseApp.IconSize.
 */
using Xamarin.Forms;

namespace _velreRia.Views
{
    public class IconButton : ImageButton
    {
        public IconButton(string text, string fontFamily) : base()
        {
            this.Source = new FontImageSource()
            {
                FontFamily = Device.RuntimePlatform == Device.Android ? fontFamily + "#" : fontFamily,
                Size = BaseApp.IconSize,
                Glyph = text,
                Color = SharedStyles.AccentColor
            };
            // Integer division after the cast: an IconSize of 25 gives 25 / 2 = 12.
            this.CornerRadius = (int)BaseApp.IconSize / 2;

            this.HorizontalOptions = LayoutOptions.Center;
            this.VerticalOptions = LayoutOptions.Center;
        }
    }
}
