/*
 * Text-entry view model for an integer setting, with optional rounding to a step, range checks and
 * change tracking. The first value ever assigned is remembered, and Changed reports whether the
 * current value differs from it. UpdateValue(string) parses with the current UI culture, rounds,
 * and sets Error when the value falls outside Minimum/DivideBy..Maximum/DivideBy. It then raises
 * the entry event and IntegerValueEditedEvent, and handlers may replace the error. Text is always
 * reformatted from Value at the end.
 */
using System;
using _velreRia.Helpers;

namespace _velreRia.ViewModels
{
    public class IntegerEntryViewModel : EntryViewModel
    {
        private int? _initialValue;
        private int _value;

        public IntegerEntryViewModel()
        {
            FormatString = "0";
            PlaceHolderFormatString = "0";
        }

        /// <summary>
        /// Uses integer division: Minimum 5, Maximum 99 and DivideBy 10 give "0..9".
        /// </summary>
        public override string PlaceHolder
        {
            get
            {
                return (Minimum / DivideBy).ToString(PlaceHolderFormatString) + ".." + (Maximum / DivideBy).ToString(PlaceHolderFormatString);
            }
        }

        public string FormatString { get; set; }
        public string PlaceHolderFormatString { get; set; }


        public bool UnitVisible => !string.IsNullOrEmpty(Unit);

        /// <summary>
        /// False until a value has been assigned at least once.
        /// </summary>
        public bool Changed
        {
            get
            {
                return _initialValue.HasValue && _value != _initialValue.Value;
            }
        }

        public int Value
        {
            get { return _value; }
            set
            {
                // Only the first assignment sets the baseline; later assignments, including those
                // from UpdateValue, leave it alone.
                if (!_initialValue.HasValue)
                {
                    _initialValue = value;
                }
                _value = value;
                RaisePropertyChanged(() => Value);
            }
        }

        public int Minimum { get; set; }
        public int Maximum { get; set; }
        public int DivideBy { get; set; } = 1;
        /// <summary>
        /// -1 turns rounding off; any other value is used as the step size.
        /// </summary>
        public int RoundBy { get; set; } = -1;
        public string Unit { get; set; }
        
        public bool MinMaxInclusive { get; set; }

        public void UpdateValue(int value)
        {
            Value = value;
            UpdateText();
        }

        /// <summary>
        /// Text is blank only for int.MinValue; every other value is formatted.
        /// </summary>
        public void UpdateText()
        {
            Text = (Value != 0 && (Math.Abs(Value - Int32.MinValue) < 0.0001)) ? String.Empty : Value.ToString(FormatString);
        }

        public override void UpdateValue(string input)
        {
            int newValue;
            int? oldValue = Value;

            // NumberStyles.Integer accepts only a sign and surrounding whitespace, so "1,000"
            // fails to parse.
            var isParsable = int.TryParse(input, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentUICulture, out newValue);

            if (isParsable && Value != newValue)
            {
                // round it
                if (RoundBy != -1)
                {
                    // Example with RoundBy 5: input 12 gives 2.4, rounded to 2, so 10. Input 13
                    // gives 2.6, rounded to 3, so 15. Midpoints round away from zero: with RoundBy
                    // 2, input 5 gives 2.5, rounded to 3, so 6.
                    newValue = (int)(Math.Round((double)newValue / RoundBy, 0, MidpointRounding.AwayFromZero) * RoundBy);
                }

                Value = newValue;

                // Compared against bounds from integer division, so with DivideBy 10 and Maximum
                // 95 the limit is 9.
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
                InvokeValueEditedEvent(input, oldValue, newValue, DivideBy, FormatString, Error);
            }

            if (!isParsable)
            {
                Error = $"'{input}' is not a valid number";
                InvokeEntryUpdate(input);
                InvokeValueEditedEvent(input, oldValue, null, DivideBy, FormatString, Error);
            }
            // Runs on every path, so unparsable text is replaced by the formatted current value.
            Text = Value.ToString(FormatString);
        }

        public event EventHandler IntegerValueEditedEvent;

        public void InvokeValueEditedEvent(string input, int? oldValue, int? newValue, double divideBy, string formatString, string errorMessage)
        {
            var args = new UpdateSettingEventArgs<int>(input, oldValue, newValue, divideBy, formatString, errorMessage);
            IntegerValueEditedEvent?.Invoke(this, args);
            // Error is read back after the handlers run, so a handler can clear or replace it.
            Error = args.Error;
        }

        public delegate void IntegerValueEdited(UpdateSettingEventArgs<double> args);
    }
}
