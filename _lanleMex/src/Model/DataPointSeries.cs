/*
 * Collects DataPoints for one chart series, together with its point, text and line colors, and
 * works out the series' bounds on demand. Each bound getter scans Points every time it is read, so
 * adding points is enough to widen the range. Without an override a bound is pulled out to include
 * 0. A value written through a bound's setter takes the place of 0 as the anchor, and the data can
 * still push the bound past it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace _lanleMex.Model
{
    public class DataPointSeries
    {
        public void AddPoint(float x, float y, string label = "", string xValueLabel = "", string yValueLabel = "")
        {
            AddPoint(new DataPoint(x, y, label, xValueLabel, yValueLabel));
        }

        public void AddPoint(DataPoint point)
        {
            Points.Add(point);
        }

        public List<DataPoint> Points { get; set; } = new List<DataPoint>();

        public Color PointColor { get; set; }
        public Color TextColor { get; set; }
        public Color LineColor { get; set; }

        public float MinX
        {
            get
            {
                // An empty series reports 0 for every bound, whatever override was set.
                if (!Points.Any())
                {
                    return 0;
                }

                if (InternalMinXValue == null)
                {
                    // Example: X values 5 through 8 with no override give a MinX of 0, not 5.
                    return System.Math.Min(0, Points.Min(x => x.X));
                }

                // Example: X values from 5 to 8 with MinX set to 3 give 3; set to 7 they give 5,
                // since the override can only widen the range.
                return System.Math.Min((float) InternalMinXValue, Points.Min(x => x.X));
            }
            set => InternalMinXValue = value;
        }

        /// <summary>
        /// Null means no override; the public setter takes a float, so once set the override can't
        /// be cleared back through MinX.
        /// </summary>
        protected float? InternalMinXValue { get; set; }

        public float MaxX
        {
            get
            {
                if (!Points.Any())
                {
                    return 0;
                }

                if (InternalMaxXValue == null)
                {
                    return System.Math.Max(0, Points.Max(x => x.X));
                }

                return System.Math.Max((float) InternalMaxXValue, Points.Max(x => x.X));
            }
            set => InternalMaxXValue = value;
        }

        protected float? InternalMaxXValue { get; set; }

        public float MinY
        {
            get
            {
                if (!Points.Any())
                {
                    return 0;
                }

                if (InternalMinYValue == null)
                {
                    return System.Math.Min(0, Points.Min(x => x.Y));
                }

                return System.Math.Min((float) InternalMinYValue, Points.Min(x => x.Y));
            }
            set => InternalMinYValue = value;
        }

        protected float? InternalMinYValue { get; set; }

        public float MaxY
        {
            get
            {
                if (!Points.Any())
                {
                    return 0;
                }

                if (InternalMaxYValue == null)
                {
                    return System.Math.Max(0, Points.Max(x => x.Y));
                }

                return System.Math.Max((float) InternalMaxYValue, Points.Max(x => x.Y));
            }
            set => InternalMaxYValue = value;
        }

        protected float? InternalMaxYValue { get; set; }
    }
}
