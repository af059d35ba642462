/*
 * Text-entry view model for a floating-point setting, with range checking and display scaling.
 * Values are divided by DivideBy, so Value is compared with Minimum/DivideBy and Maximum/DivideBy
 * in display units. UpdateValue(string) parses the typed text, can round it to even tenths, and
 * sets Error for out-of-range values. It then raises the generic entry event, followed by
 * DoubleValueEditedEvent, whose handlers may replace the error message. Very negative marker
 * values are shown as empty text.
 */
using System;
using System.Globalization;
using _velreRia.Helpers;

namespace _velreRia.ViewModels
{
    public class DoubleEntryViewModel : EntryViewModel
    {
        public CultureInfo CultureInfo { get; set; } = CultureInfo.InvariantCulture;
        /// <summary>
        /// Only 0.2 has an effect, selecting even-tenth rounding; any other value leaves input
        /// unrounded.
        /// </summary>
        public double RoundBy { get; set; } = 0.1;
        /// <summary>
        /// Minimum and Maximum are kept unscaled and divided when shown. For example, Minimum 0,
        /// Maximum 50 and DivideBy 10 give the placeholder "0.0..5.0".
        /// </summary>
        public double DivideBy { get; set; } = 1;

        public DoubleEntryViewModel()
        {
            FormatString = "0.0";
            PlaceHolderFormatString = FormatString;
        }

        public delegate void DoubleValueEdited(UpdateSettingEventArgs<double> args);

        public override string PlaceHolder { get => (Minimum/DivideBy).ToString(PlaceHolderFormatString) + ".." + (Maximum / DivideBy).ToString(PlaceHolderFormatString); }
        public string FormatString { get; set; }
        public string PlaceHolderFormatString { get; set; }
        public string Unit { get; set; }

        public bool UnitVisible => !string.IsNullOrEmpty(Unit);

        public double Value { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; }

        /// <summary>
        /// Takes an unscaled value: 125 with DivideBy 10 stores 12.5 and sets Text to "12.5".
        /// </summary>
        public void UpdateValue(double value)
        {
            Value = value / DivideBy;
            UpdateText();
        }

        /// <summary>
        /// Text is blank for negative infinity, and for values equal to double.MinValue or
        /// int.MinValue after scaling. Any other value is formatted with CultureInfo.
        /// </summary>
        public void UpdateText()
        {
            Text = double.IsNegativeInfinity(Value) || 
                   (Math.Abs(Value - double.MinValue/DivideBy) < 0.0001) || 
                   Math.Abs(Value - Int32.MinValue/DivideBy) < 0.0001 ? String.Empty : Value.ToString(FormatString, CultureInfo);
        }

        public override void UpdateValue(string input)
        {
            base.UpdateValue(input);
            
            _log.Debug("UpdateValue: " + input);
            // double.MinValue marks "no value": empty input stores it, and UpdateText then shows
            // blank.
            double newValue = double.MinValue;

            if (string.IsNullOrEmpty(input))
            {
                Value = newValue;
                Text = String.Empty;
                InvokeEntryUpdate(input);
                return;
            }


            double? oldValue = Value;

            // Commas are treated as decimal points, so "2,5" parses as 2.5 under the invariant
            // culture.
            var value = input.Replace(',', '.');

            // Empty input is handled before this check, so it clears the value even on a disabled
            // entry. Other input on a disabled entry is only reported and changes neither Value
            // nor Error.
            if (!IsEnabled)
            {
                InvokeEntryUpdate(input);
                return;
            }


            bool isParsable = double.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out newValue);

            // Input within 0.00001 of the current value raises no events and leaves Error as it
            // is.
            if (isParsable && Math.Abs(Value - newValue) > 0.00001)
            {
                // round to nearest .2 fraction
                if (Math.Abs(RoundBy - 0.2) < 0.001)
                {
                    newValue = RoundToNearestEvenFraction(newValue);
                }

                Value = newValue;

                // Value is already stored when out of range; only Error marks the problem.
                if (newValue < (Minimum / DivideBy))
                {
                    Error = "'" + newValue.ToString(FormatString) + "' is below minimum " + ((Minimum / DivideBy)).ToString(FormatString);
                }
                else if (newValue > (Maximum / DivideBy))
                {
                    Error = "'" + newValue.ToString(FormatString) + "' is above maximum " + ((Maximum / DivideBy)).ToString(FormatString);
                }
                else
                {
                    Error = string.Empty;
                }

                UpdateText();
                InvokeEntryUpdate(input);

                // Handlers receive the old and new value and can rewrite the error through the
                // event args.
                InvokeValueEditedEvent(input, oldValue, newValue, DivideBy, FormatString, Error);
            }

            if (!isParsable)
            {
                Error = "'"+ input + "' is not a valid number";
                InvokeEntryUpdate(input);

                InvokeValueEditedEvent(input, oldValue, null, DivideBy, FormatString, Error);
            }
        }

        /// <summary>
        /// Example: 3.46 gives integer part 3 and fraction round(4.6)=5. That is odd, so it becomes
        /// 4 and the result is 3.4. For 3.96 the fraction rounds to 10, which is even, giving 4.0.
        /// For -3.5 the fraction -5 becomes -6, giving -3.6.
        /// </summary>
        public static double RoundToNearestEvenFraction(double number)
        {
            double intPart = Math.Truncate(number);
            int fraction = (int)Math.Round((number - Math.Truncate(number)) * 10);
            int evenFraction = (Math.Abs(fraction) % 2) == 0 ? fraction : fraction - 1;
            return intPart + Math.Round((double)evenFraction / 10, 1, MidpointRounding.AwayFromZero);
        }

        public event EventHandler DoubleValueEditedEvent;

        public void InvokeValueEditedEvent(string input, double? oldValue, double? newValue, double divideBy, string formatString, string errorMessage)
        {
            var args = new UpdateSettingEventArgs<double>(input, oldValue, newValue, divideBy, formatString, errorMessage);

            DoubleValueEditedEvent?.Invoke(this, args);

            // Error is read back after the handlers run, so a handler can clear or replace it.
            Error = args.Error;
        }
    }
}
