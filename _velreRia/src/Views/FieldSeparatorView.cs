/*
 * Thin full-width line, 0.8 high with 5 by 2 margins, that FieldLayout inserts and recognises by
 * type; BaseApp.ShowLayout turns it dark red.
 */
using Xamarin.Forms;

namespace _velreRia.Views
{
    public class FieldSeparatorView : BoxView
    {
        public FieldSeparatorView()
        {
            BackgroundColor = SharedStyles.SeparatorColor;
            HeightRequest = 0.8;
            Margin = new Thickness(5, 2, 5, 2);
            HorizontalOptions = LayoutOptions.FillAndExpand;

            if (BaseApp.ShowLayout)
            {
                BackgroundColor = Color.DarkRed;
            }
        }
    }
}
