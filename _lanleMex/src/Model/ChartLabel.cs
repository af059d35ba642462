/*
 * LabelStyle carries text styling with defaults: size 64, light green text, a transparent
 * background, and padding and margin of 5. ChartLabel adds the text itself. TextColor and
 * BackgroundColor are public fields, not properties.
 */
using System.Drawing;
using SkiaSharp;

namespace _lanleMex.Model
{
    public class LabelStyle
    {
        public float TextSize { get; set; } = 64f;
        public TextAlign Align { get; set; }
        public TextOrientation Orientation { get; set; }
        public Color TextColor = Color.LightGreen;
        public Color BackgroundColor = Color.Transparent;
        public float Padding { get; set; } = 5f;
        public float Margin { get; set; } = 5f;
        public bool FakeBold { get; set; }
    }

    public class ChartLabel : LabelStyle
    {
        public string Text { get; set; }
    }
}
