using System.Collections.Generic;
using System.Drawing;
using Color = System.Drawing.Color;

namespace _lanleMex.Model
{
    /// <summary>
    /// Where splits or labels sit relative to the tick lines.
    /// </summary>
    public enum TickPosition
    {
        // Splits or labels positioned along the lines for the inside of the tick lines
        Inside,

        // Splits or labels positioned along the lines for the outside of the tick lines
        Outside,

        // Splits or labels positioned along the lines for the across of the tick lines
        Across,
    }

    /// <summary>
    /// Line, tick and label settings for one set of grid lines.
    /// </summary>
    public class GridStyle
    {
        /// <summary>
        /// Gets or sets line color for the axis and its ticks.
        /// </summary>
        /// <value>The color of the axis line.</value>
        public Color LineColor { get; set; } = Color.DarkRed;

        /// <summary>
        /// Gets or sets the interval for the line segments.
        /// </summary>
        /// <value>The interval.</value>
        public float Interval { get; set; }

        /// <summary>
        /// Gets or sets the width of the line for tick.
        /// </summary>
        /// <value>The width of the line.</value>
        public float LineWidth { get; set; }

        /// <summary>
        /// Gets or sets the effect to use for the lines. Useful for creating a dashed or dotted line.
        /// </summary>
        /// <value>The horizontal line effect.</value>
        public float[] LineEffect { get; set; }

        /// <summary>
        /// Gets or sets the major tick at Interval
        /// </summary>
        /// <value>TickMark</value>
        public TickMark TickMark { get; set; }

        /// <summary>
        /// Ticks text relative to TickPosition where every text value positioned at every tick point.
        /// You can use same text for multiple value.
        /// Excess ticks values would be shown with last text.
        /// </summary>
        public List<string> TickTexts { get; set; }

        /// <summary>
        /// Tick text option which will be used to position ticks text on ticks according to the Interval value on specific tick position.
        /// </summary>
        public LabelStyle TickStyle { get; set; }

        /// <summary>
        /// Label drawn for this set of grid lines.
        /// </summary>
        public ChartLabel Label { get; set; }
    }
}
