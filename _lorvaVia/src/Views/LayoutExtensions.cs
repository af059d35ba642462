using Xamarin.Forms;

namespace _lorvaVia.Views
{
    public static class LayoutExtensions
    {
        /// <summary>
        /// Marks the layout for layout compression and returns it, for use in initializers.
        /// </summary>
        public static T SetIsHeadless<T>(this T layout, bool isHeadless = true) where T : Layout
        {
            CompressedLayout.SetIsHeadless(layout, isHeadless);
            return layout;
        }
    }
}
