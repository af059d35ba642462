using System.Drawing;
using _lanleMex.Charts;

namespace _lanleMex.Model
{
    /// <summary>
    /// Settings for a gauge needle's color, radius and dot size.
    /// </summary>
    public partial class GaugeNeedle
    {
        /// <summary>
        /// Gets or sets the colour of the needle dot.
        /// </summary>
        /// <value>The colour.</value>
        public Color Color { get; set; } 

        /// <summary>
        /// Gets or sets the size of the needle dot.
        /// </summary>
        /// <value>The size.</value>
        public float Size { get; set; }
    }
}
