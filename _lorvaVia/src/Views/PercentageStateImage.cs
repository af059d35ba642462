/*
 * An Image that carries an integer percentage band, from and to, as settable properties.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace _lorvaVia.Views
{
    public class PercentageStateImage : Image
    {
        public int PercentageFrom { get; set; }
        public int PercentageTo { get; set; }
    }
}
