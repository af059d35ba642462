/*
 * Keeps the app-wide colour settings and a style registry keyed by SharedStylesEnum names.
 * AddStyle stores a Style under style.ToString() in a given ResourceDictionary. GetStyle reads the
 * same key back from Application.Current.Resources. Every style must be added to the application's
 * resources before any GetStyle call; BaseContentPage's constructor, for example, already asks for
 * SharedStylesEnum.ContentPage. The colours start as default(Color) until something assigns them.
 */
using Xamarin.Forms;

namespace _velreRia
{
    public static class SharedStyles
    {
        //Original Colours
        public static Color ToolbarColor { get; set; }
        public static Color ToolbarTextColor { get; set; }
        public static Color TextColor { get; set; }
        public static Color SubTextColor { get; set; }
        public static Color SoftTextColor { get; set; }
        public static Color UnselectedTabColor { get; set; }
        public static Color SelectedTabColor { get; set; }
        public static Color AlertBackgroundColor { get; set; }
        public static Color SeparatorColor { get; set; }
        public static Color SwitchOnColor { get; set; }
        public static Color DisabledTextColor { get; set; }
        public static Color DisabledSubTextColor { get; set; }
        public static Color DisabledEntryBackgroundColor { get; set; }
        public static Color FieldHighlightColor { get; set; }
        public static Color SelectedFieldBackgroundColor { get; set; }
        public static Color PlaceHolderColor { get; set; }
        public static Color IconColor { get; set; }
        public static Color DisabledIconColor { get; set; }
        public static Color AccentColor { get; set; }
        public static Color DisabledAccentColor { get; set; }
        public static Color FrameColor { get; set; }
        public static Color FrameBorderColor { get; set; }
        public static Color ToastBackgroundColor { get; set; }
        public static Color PageBackgroundColor { get; set; }

        /// <summary>
        /// Only this setting starts with a value. It is 50 until changed.
        /// </summary>
        public static int DefaultRowHeight { get; set; } = 50;

        /// <summary>
        /// Adds the style to the resources.
        /// </summary>
        /// <param name="resources">Resources.</param>
        /// <param name="style">Style Name.</param>
        /// <param name="pStyle">Style.</param>
        public static void AddStyle(ResourceDictionary resources, SharedStylesEnum style, Style pStyle)
        {
            // The key is the enum member's name, for example "CardTitle". Adding the same member
            // twice to one dictionary collides on that key.
            resources.Add(style.ToString(), pStyle);
        }

        /// <summary>
        /// Fetches a style
        /// </summary>
        /// <param name="style">Style.</param>
        public static Style GetStyle(SharedStylesEnum style)
        {
            // The key must match the name used in AddStyle. A stored value that is not a Style
            // makes the cast throw.
            return (Style)Application.Current.Resources[style.ToString()];
        }
    }
}
