/*
 * Icon label whose white text is set locally, so it outranks any colour in the IconLabel style.
 */
using Xamarin.Forms;

namespace _velreRia.Views
{
    public class FontLabel : Label
    {
        public FontLabel()
        {
            TextColor = Color.White;
            Style = SharedStyles.GetStyle(SharedStylesEnum.IconLabel);
        }
    }
}
