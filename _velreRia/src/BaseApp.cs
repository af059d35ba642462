namespace _velreRia
{
    /// <summary>
    /// Static holder for app-wide display settings; the size fields are fixed once from the device
    /// idiom and display at type initialisation.
    /// </summary>
    public static class BaseApp
    {
        /// <summary>
        /// Whether layout colours are displayed when developing
        /// </summary>
        /// <value><c>true</c> if layout colours are shown; otherwise, <c>false</c>.</value>
        public static bool ShowLayout => false;

        /// <summary>
        /// Gets a value indicating whether this instance is high contrast mode.
        /// </summary>
        /// <value><c>true</c> if this instance is high contrast mode; otherwise, <c>false</c>.</value>
        public static bool IsHighContrastMode { get; set; }

        /// <summary>
        /// Gets the icon size.
        /// </summary>
        /// <value>The size of the icon.</value>
        public static double IconSize = Xamarin.Forms.Device.Idiom == Xamarin.Forms.TargetIdiom.Phone ? 30 : 50;

        /// <summary>
        /// Gets or sets the icon font.
        /// </summary>
        /// <value>The icon font.</value>
        public static string IconFont { get; set; }

        /// <summary>
        /// Glyph strings are set by the host app at startup and stay null until then.
        /// </summary>
        public static string InformationGlyph { get; set; }

        public static string SearchGlyph { get; set; }

        public static string DeviceGlyph { get; set; }

        public static string CheckmarkGlyph { get; set; }

        /// <summary>
        /// Height of the data entry fields in the wizard
        /// </summary>
        /// <value>The height of the field.</value>
        public static readonly int FieldHeight = Xamarin.Forms.Device.Idiom == Xamarin.Forms.TargetIdiom.Phone ? 44 : 60;

        /// <summary>
        /// Gets the screen width.
        /// </summary>
        /// <value>The width of the screen.</value>
        public static double ScreenWidth { get; } = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Width / Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Density;

        /// <summary>
        /// Gets the height of the screen.
        /// </summary>
        /// <value>The height of the screen.</value>
        public static double ScreenHeight { get; } = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Height / Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Density;

        /// <summary>
        /// Determines whether this is a small mobile device (E.g. iPhone SE)
        /// </summary>
        public static bool IsSmallDevice()
        {
            // Width is in device-independent units, since ScreenWidth divides pixels by density; a
            // 1080 px display at density 3 gives 360, which counts as small.
            int smallWidth = 360;
            return ScreenWidth <= smallWidth;
        }
    }
}
