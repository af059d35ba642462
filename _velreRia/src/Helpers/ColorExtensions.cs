/*
 * Converts a Xamarin.Forms color to a "#RRGGBB" string and drops alpha. Each 0..1 channel is
 * scaled to 0..255 and rounded; for example, 0.5 gives 128, written "80".
 */
using Xamarin.Forms;

namespace _velreRia.Helpers
{
    public static class ColorExtensions
    {
        public static string ToHex(this Color color)
        {
            int r = (int)System.Math.Round(255 * color.R);
            int g = (int)System.Math.Round(255 * color.G);
            int b = (int)System.Math.Round(255 * color.B);
            return "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2"); 
        }
    }
}
