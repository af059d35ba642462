/*
 * Holds one chart axis's settings: its position, a value range from Minimum to Maximum with a tick
 * Interval, its size and its color, all set through the constructor. StrokeWidth defaults to 2,
 * and MajorGrid and MinorGrid stay null unless assigned.
 */
using System.Drawing;

namespace _lanleMex.Model
{
    public class Axis
    {
        public Axis(AxisPosition position, float minimum, float maximum, float interval, float size, Color color)
        {
            Position = position;
            Minimum = minimum;
            Maximum = maximum;
            Interval = interval;
            Size = size;
            Color = color;
        }

        public AxisPosition Position { get; set; }
        public float Minimum { get; set; }
        public float Maximum { get; set; }
        public float Interval { get; set; }
        public float Size { get; set; }
        public float StrokeWidth { get; set; } = 2;

        public GridStyle MajorGrid { get; set; }
        public GridStyle MinorGrid { get; set; }

        public Color Color { get; set; }
    }
}
