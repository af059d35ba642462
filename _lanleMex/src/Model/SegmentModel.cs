using System.Drawing;
using System.Reflection;
using Color = System.Drawing.Color;
using System.Globalization;
using System;

namespace _lanleMex.Model
{
    /// <summary>
    /// Settings for a segment-style numeric display: value, font taken from an assembly resource,
    /// formats, position and colors.
    /// </summary>
    public class SegmentModel
    {
        #region Public Properties

        public string Key { get; set; }

        /// <summary>
        /// Assembly searched for the resource named by FontSource.
        /// </summary>
        public Assembly ResourcesAssembly { get; set; }

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>The value.</value>
		public float Value { get; set; }
        /// <summary>
        /// Gets or sets the CultureInfo used to format the value.
        /// </summary>
        /// <value>The culture.</value>
        public CultureInfo Culture { get; set; } = CultureInfo.InvariantCulture;

		/// <summary>
		/// Gets or sets the display.
		/// </summary>
		/// <value>The display.</value>
		public bool Display { get; set; } = true;

		/// <summary>
		/// Gets or sets the interface is enabled.
		/// </summary>
		/// <value>The enabled.</value>
		public bool Enabled { get; set; } = true;

        /// <summary>
		/// Gets or sets the source of the font.
		/// </summary>
		/// <value>The source of the font.</value>
		public string FontSource { get; set; } = "Resources.Fonts.digital7monoitalic.ttf";

		/// <summary>
		/// Gets or sets the size of the font.
		/// </summary>
		/// <value>The size of the font.</value>
		public float FontSize { get; set; } = 24;

		/// <summary>
		/// Gets or sets the format by default.
		/// </summary>
		/// <value>The format by default.</value>
		public string Format { get; set; } = "#0";

        /// <summary>
        /// Gets or sets the fade format.
        /// </summary>
        /// <value>The format.</value>
        public string FadeFormat { get; set; } = "00";

        #region Position
        /// <summary>
        /// Gets or sets the left position.
        /// </summary>
        /// <value>The left.</value>
        public int Left { get; set; } = -1;

        /// <summary>
        /// Gets or sets the right position.
        /// </summary>
        /// <value>The right.</value>
        public int Right { get; set; } = -1;

		/// <summary>
		/// Gets or sets the top position.
		/// </summary>
		/// <value>The top.</value>
		public int Top { get; set; }
        #endregion

        #region Background Colors

        /// <summary>
        /// Gets or sets the color for the font.
        /// </summary>
        /// <value>The color.</value>
        public Color ForegroundColor { get; set; } = Color.WhiteSmoke;

        /// <summary>
        /// Gets or sets the color of the font fade.
        /// </summary>
        /// <value>The color of the font fade.</value>
        public Color ForegroundFadeColor { get; set; } = Color.FromArgb(50, 245, 245, 245);

		/// <summary>
		/// Gets or sets the background color for each control.
		/// </summary>
		/// <value>The color.</value>
		public Color BackgroundColor { get; set; } = Color.Transparent;


        #endregion
        #endregion

        #region Format

        /// <summary>
        /// Reference size in pixels for the layout and font values.
        /// </summary>
        public int OriginalSize { get; set; } = 400;

        /// <summary>
        /// Gets or sets the format.
        /// </summary>
        /// <value>The format.</value>
        public Func<float, string> FormatValue { get; set; }
#endregion

        /// <summary>
        /// Invoked to ask the owning view to redraw.
        /// </summary>
        public Action ShouldRenderEvent { get; set; }

    }
}
