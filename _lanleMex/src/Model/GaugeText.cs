namespace _lanleMex.Model
{
    using System.Collections.Generic;
    using System.Drawing;

    /// <summary>
    /// Text displayed in a gauge.
    /// </summary>
    public record GaugeText
    {
        /// <summary>
        /// Gets or sets a value indicating whether the label is shown.
        /// </summary>
        public bool IsDisplayed { get; set; } = true;

        /// <summary>
        /// Gets or sets lines of text in a label.
        /// </summary>
        public List<string>? Lines { get; set; }

        /// <summary>
        /// Gets or sets the padding between lines of text.
        /// </summary>
        public float LinePadding { get; set; }

        /// <summary>
        /// Gets or sets the colour of the text.
        /// </summary>
        public Color Color { get; set; } = System.Drawing.Color.WhiteSmoke;

        /// <summary>
        /// Gets or sets the alias of the font (or the file path).
        /// </summary>
        public string? FontSource { get; set; }

        /// <summary>
        /// Gets or sets the size of the text font.
        /// </summary>
        public float FontSize { get; set; } = 20f;

        /// <summary>
        /// Gets or sets the position of the top of the text within the gauge.
        /// </summary>
        public float Top { get; set; }

        /// <summary>
        /// Gets or sets the position of the left x-axis of the text within the gauge.
        /// </summary>
        public float Left { get; set; } = -1f;

        /// <summary>
        /// Gets or sets the position of the right x-axis of the text within the gauge.
        /// </summary>
        public float Right { get; set; } = -1f;
    }
}
