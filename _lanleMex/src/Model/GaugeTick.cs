namespace _lanleMex.Model
{
    using System.Drawing;

    /// <summary>
    /// Line shown in the scrolling panel behind a gauge.
    /// </summary>
    public record GaugeTick
    {
        /// <summary>
        /// Gets or sets the length of the tick field.
        /// </summary>
        public float Length { get; set; }

        /// <summary>
        /// Gets or sets the radius of the tick field.
        /// </summary>
        public float Radius { get; set; }

        /// <summary>
        /// Gets or sets the interval of the ticks.
        /// </summary>
        public int Interval { get; set; }

        /// <summary>
        /// Gets or sets the thickness of the ticks.
        /// </summary>
        public float Thickness { get; set; }

        /// <summary>
        /// Gets or sets the colour of the ticks.
        /// </summary>
        public Color Color { get; set; } = System.Drawing.Color.WhiteSmoke;
    }
}
