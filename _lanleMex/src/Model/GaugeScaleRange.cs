namespace _lanleMex.Model
{
    using System.Drawing;

    /// <summary>
    /// A coloured section of a gauge indicating a particular gradation or level.
    /// </summary>
    public record GaugeScaleRange
    {
        /// <summary>
        /// Gets or sets the key to use to identify the range.
        /// </summary>
        public string? Key { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the range is visible.
        /// </summary>
        public bool IsDisplayed { get; set; } = true;

        /// <summary>
        /// Gets or sets the start value of the range.
        /// </summary>
        public float StartValue { get; set; }

        /// <summary>
        /// Gets or sets the end value of the range.
        /// </summary>
        public float EndValue { get; set; }

        /// <summary>
        /// Gets or sets the solid colour of the range.
        /// </summary>
        public Color Color { get; set; } = System.Drawing.Color.FromArgb(255, 202, 75, 43);

        /// <summary>
        /// Gets or sets the thin rim colour of the range.
        /// </summary>
        public Color AccentColor { get; set; } = System.Drawing.Color.FromArgb(255, 158, 44, 21);
    }
}
