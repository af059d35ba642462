namespace _lanleMex.Model
{
    using System;
    using System.Drawing;

    /// <summary>
    /// Content displayed in a segment of a gauge.
    /// </summary>
    public record GaugeSegmentDisplay
    {
        /// <summary>
        /// Gets or sets the unique key for the segment.
        /// </summary>
        public string? Key { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the segment is calculated.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether the segment is displayed.
        /// </summary>
        public bool Display { get; set; } = true;

        /// <summary>
        /// Gets or sets the value of the segment.
        /// </summary>
        public float Value { get; set; }

        /// <summary>
        /// Gets or sets the alias of the font (or the file path).
        /// </summary>
        public string? FontSource { get; set; }

        /// <summary>
        /// Gets or sets the size of the font.
        /// </summary>
        public float FontSize { get; set; } = 24f;

        /// <summary>
        /// Gets or sets the format of the value.
        /// </summary>
        public string? Format { get; set; } = "#0";

        /// <summary>
        /// Gets or sets the format of the smallest value.
        /// </summary>
        public string? FadeFormat { get; set; } = "00";

        /// <summary>
        /// Gets or sets a value that can be used to adjust the top position of the segment.
        /// </summary>
        public int Top { get; set; } = 0;

        /// <summary>
        /// Gets or sets a value that can be used to adjust the left position of the segment.
        /// </summary>
        public int Left { get; set; } = -1;

        /// <summary>
        /// Gets or sets a value that can be used to adjust the right position of the segment.
        /// </summary>
        public int Right { get; set; } = -1;

        /// <summary>
        /// Gets or sets a custom function for formatting the value.
        /// </summary>
        public Func<float, string>? FormatValue { get; set; }

        /// <summary>
        /// Gets or sets the colour of the segment.
        /// </summary>
        public Color ForegroundColor { get; set; } = System.Drawing.Color.WhiteSmoke;

        /// <summary>
        /// Gets or sets the colour of the smallest value in the segment.
        /// </summary>
        public Color ForegroundFadeColor { get; set; } = System.Drawing.Color.FromArgb(50, 245, 245, 245);
    }
}
