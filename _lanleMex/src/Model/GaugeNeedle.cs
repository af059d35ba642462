namespace _lanleMex.Model
{
    using System.Drawing;

    /// <summary>
    /// The needle of a gauge chart.
    /// </summary>
    public partial class GaugeNeedle
    {
        /// <summary>
        /// Gets or sets the radius of the central origin of the needle.
        /// </summary>
        public float Radius { get; set; } = 120f;

        /// <summary>
        /// Gets or sets the thickness of the line pointing to a value.
        /// </summary>
        public float PointThickness { get; set; } = 4f;

        /// <summary>
        /// Gets or sets the thickness of the central origin of the needle.
        /// </summary>
        public float OriginThickness { get; set; } = 8f;

        /// <summary>
        /// Gets or sets the start colour of the gradient applied to the needle.
        /// </summary>
        public Color StartColor { get; set; } = System.Drawing.Color.FromArgb(255, 238, 124, 20);

        /// <summary>
        /// Gets or sets the end colour of the gradient applied to the needle.
        /// </summary>
        public Color EndColor { get; set; } = System.Drawing.Color.FromArgb(255, 77, 17, 13);
    }
}
