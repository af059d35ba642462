/*
 * One chart point: X and Y coordinates plus optional label strings for the point and for each
 * value, which default to empty strings when not given.
 */
namespace _lanleMex.Model
{
    public class DataPoint
    {
        public DataPoint(float x, float y, string label = "", string xValueLabel = "", string yValueLabel = "")
        {
            X = x;
            Y = y;
            Label = label;
            XValueLabel = xValueLabel;
            YValueLabel = yValueLabel;
        }

        public float X { get; set; }
        public float Y { get; set; }
        public string Label { get; set; }
        public string YValueLabel { get; set; }
        public string XValueLabel { get; set; }
    }
}
