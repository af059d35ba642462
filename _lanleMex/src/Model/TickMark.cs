using System.Drawing;
using Xamarin.Forms;
using Color = System.Drawing.Color;

namespace _lanleMex.Model
{
    /// <summary>
    /// Represent the tick mark position on axis
    /// </summary>
    public enum TickMarkPosition
    {
        // This Positions the tick line at the point and mark extends outwards
        Inside,

        // This Positions the tick line at the point and mark extends inwards
        Outside,

        // Tick Line and extended evenly in both direction
        Across,

        // Don't draw tick mark
        None,
    }

    /// <summary>
    /// Represent the label position relative to tick position
    /// </summary>
    public enum LabelPosition
    {
        /// <summary>
        /// Places the label toward the inside of the tick.
        /// </summary>
        LabelToInside,
        /// <summary>
        /// Places the label toward the outside of the tick.
        /// </summary>
        LabelToOutside,
        /// <summary>
        /// Places the label outside and below the tick.
        /// </summary>
        LabelToOutsideBottom,
        /// <summary>
        /// Centers the label on the tick.
        /// </summary>
        LabelToCenter,
    }

    /// <summary>
    /// Provide all options to configure the tick mark
    /// </summary>
    public class TickMark
    {
        /// <summary>
        /// Gets or sets the Tick mark color.
        /// </summary>
        /// <value>The Tick mark color.</value>
        public Color Color { get; set; } = Color.Coral;

        /// <summary>
        /// Gets or sets the Tick mark height.
        /// </summary>
        /// <value>The Tick mark height.</value>
        public float Length { get; set; } = 10;

        /// <summary>
        /// Gets or sets the position of the tick mark at point.
        /// TickMarkPosition.Across to position tick mark along the axis line.
        /// TickMarkPosition.None can be used along with label to display graduation points.
        /// </summary>
        /// <value>The tick mark position.</value>
        public TickMarkPosition TickMarkPosition { get; set; } = TickMarkPosition.Outside;


        /// <summary>
        /// Gets or sets the width of the ticks line.
        /// </summary>
        /// <value>The width of the line.</value>
        public float LineWidth { get; set; }

    }
}
