using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace _lanleMex.Model
{
    /// <summary>
    /// Maps a display value onto an arc from StartAngle to EndAngle, in degrees, in either
    /// direction.
    /// </summary>
    public class GaugeScale
    {
        #region Public Properties

        public string Key { get; set; }

        #region Value Range

        /// <summary>
        /// Gets or sets the minimum value of the scale.
        /// </summary>
        /// <value>The minimum.</value>
        public float MinDisplayValue { get; set; }

        /// <summary>
        /// Gets or sets the max of the scale.
        /// </summary>
        /// <value>The max.</value>
        public float MaxDisplayValue { get; set; }

        /// <summary>
        /// Gets or sets the current value of the scale.
        /// </summary>
        /// <value>The current display value.</value>
        public float CurrentDisplayValue { get; set; }

        #endregion

        /// <summary>
        /// Gets or sets the needle of the scale.
        /// </summary>
        /// <value>The needle.</value>
        public GaugeNeedle Needle { get; set; }

        #region Angles

        /// <summary>
        /// Gets or sets the clockwise direction from the start angle.
        /// </summary>
        /// <value>The clockwise.</value>
        public bool PositiveClockwise { get; set; } = true;

        /// <summary>
        /// Gets or sets the start angle in degrees.
        /// </summary>
        /// <value>The start angle.</value>
        public int StartAngle { get; set; } = 225;

        /// <summary>
        /// Gets or sets the end angle in degrees.
        /// </summary>
        /// <value>The end angle.</value>
        public int EndAngle { get; set; } = 135;

        /// <summary>
        /// Gets the degrees the scale makes.
        /// </summary>
        /// <value>The degrees.</value>
        public int Degrees
        {
            // Sweep of the arc, at most one turn; with the defaults 225 to 135 clockwise this is
            // 135 + (360 - 225) = 270, and 0 to 90 clockwise gives 90.
            get
            {
                // Counter-clockwise measures from StartAngle back to EndAngle, e.g. start 90 and
                // end 270 gives 90 + 90 = 180.
                if (!PositiveClockwise)
                {
                    return (StartAngle + (360 - EndAngle) - 1) % 360 + 1;
                }
                else
                {
                    return (EndAngle + (360 - StartAngle) - 1) % 360 + 1;
                }
            }
        }

        #endregion

        #endregion

        #region Scale Values

        /// <summary>
        /// Updates the input value.
        /// </summary>
        /// <param name="model">Model.</param>
        public void UpdateInputValue(GaugeModel model)
        {
            // Copies the model value and clamps it to this scale's own
            // MinDisplayValue..MaxDisplayValue.
            this.CurrentDisplayValue = model.CurrentDisplayValue;
            if (this.CurrentDisplayValue < this.MinDisplayValue)
                this.CurrentDisplayValue = this.MinDisplayValue;
            if (this.CurrentDisplayValue > this.MaxDisplayValue)
                this.CurrentDisplayValue = this.MaxDisplayValue;
        }

        /// <summary>
        /// Gets the current degrees.
        /// </summary>
        /// <returns>The current degrees.</returns>
        public float GetCurrentAngle()
        {
            return GetAngle(this.CurrentDisplayValue);
        }

        public float GetAngle(float value)
        {
            // Min and max display values must differ, otherwise the fraction is infinite or NaN.
            var displayFraction = (value - this.MinDisplayValue) / (this.MaxDisplayValue - this.MinDisplayValue);
            var coeff = this.PositiveClockwise ? 1 : -1;
            // Both directions start at StartAngle; counter-clockwise moves down, e.g. start 90,
            // end 270 with value halfway gives 90 - 90 = 0.
            var currentDegrees = this.StartAngle + coeff * (displayFraction * this.Degrees);
            // One wrap in each direction keeps the angle within 0..360; 360 itself is kept as is.
            if (currentDegrees > 360)
            {
                currentDegrees -= 360;
            }

            if (currentDegrees < 0)
            {
                currentDegrees += 360;
            }

            return currentDegrees;
        }

        /// <summary>
        /// Unsigned sweep between two values, independent of direction, e.g. 0 to 50 on 0..100 with
        /// a 270 sweep gives 135.
        /// </summary>
        public float GetAngleDifference(float start, float end)
        {
            var startDisplayFraction = (start - this.MinDisplayValue) / (this.MaxDisplayValue - this.MinDisplayValue);
            var endDisplayFraction = (end - this.MinDisplayValue) / (this.MaxDisplayValue - this.MinDisplayValue);
            return Math.Abs(endDisplayFraction - startDisplayFraction) * Degrees;

        }

        #endregion

        #region Display Elements

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="GaugeScale"/> is should be displayed.
        /// </summary>
        /// <value><c>true</c> if is displayed; otherwise, <c>false</c>.</value>
        public bool IsDisplayed { get; set; } = true;

        public Color TickBackground { get; set; } = Color.Transparent;

        /// <summary>
        /// Gets or sets the source of the font used for ticks.
        /// </summary>
        /// <value>The tick label font.</value>
        public string TickFontSource { get; set; }

        /// <summary>
        /// Gets or sets the size of the font used for ticks.
        /// </summary>
        /// <value>The size of the tick label font.</value>
        public float TickFontSize { get; set; } = 24;

        public Color TickLabelColor { get; set; } = Color.WhiteSmoke;
        /// <summary>
        /// if not include, it will use the list of modulo
        /// </summary>
        public float[] TickLabels { get; set; }

        public float TickLabelRadius { get; set; }

        public string TickFormat { get; set; } = "0";

        /// <summary>
        /// When set, used to turn a tick value into its label text.
        /// </summary>
        public Func<float, string> FormatTickLabel { get; set; }

        public GaugeTick MajorTick { get; set; }

        public GaugeTick MinorTick { get; set; }

        /// <summary>
        /// Gets or sets the ranges of the scale.
        /// </summary>
        /// <value>The scale ranges.</value>
        public List<GaugeScaleRange> Ranges { get; set; }
        #endregion

        #region Scale Defaults

        /// <summary>
        /// Gets or sets the radial scale major tick interval.
        /// </summary>
        /// <value>The radial scale major tick interval.</value>
        public float MajorTickInterval { get; set; } = 5;

        /// <summary>
        /// Gets or sets the radial scale minor tick count.
        /// </summary>
        /// <value>The radial scale minor tick count.</value>
        public float MinorTickCount { get; set; } = 4;
        #endregion
    }
    
}
