namespace _lanleMex.Model
{
    /// <summary>
    /// An icon in a gauge.
    /// </summary>
    public record GaugeIcon
    {
        /// <summary>
        /// Gets or sets the left position of the icon on the canvas.
        /// </summary>
        public float Left { get; set; } = 50;

        /// <summary>
        /// Gets or sets the top position of the icon on the canvas.
        /// </summary>
        public float Top { get; set; } = 160;

        /// <summary>
        /// Gets or sets the width of the icon.
        /// </summary>
        public float Width { get; set; } = 8;

        /// <summary>
        /// Gets or sets the SVG markup for the icon.
        /// </summary>
        public string? Svg { get; set; }
    }
}
