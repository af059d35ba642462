/*
 * Plain settings for a chart's plotting area: its rectangle, size, top-left corner and border,
 * plus a WhiteSmoke default background.
 */
using System.Drawing;

namespace _lanleMex.Model
{
    public class ChartArea
    {
        public RectangleF Rect { get; set; }
        public SizeF Size { get; set; }
        public PointF TopLeft { get; set; }

        public Color BorderColor { get; set; }
        public float BorderStroke { get; set; }
        public Color BackgroundColor { get; set; } = Color.WhiteSmoke;
    }
}
