/*
 * Turns device input into a clamped, optionally averaged display value for a gauge, and maps a
 * display value back to device units. Update(string) parses hex, maps the result from the input
 * range to the value range with GetValue, and passes it to SetInputValue. It drops the input while
 * the animator runs. After ResetToDefault, the first differing value is instead animated from the
 * default. SetInputValue clamps the value, averages recent values under a lock, adds StaticValue
 * and raises UpdatedEvent. The animator's begin and end events set and clear _isAnimating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace _lanleMex.Model
{
    public class GaugeModel
    {
        #region Private Fields

        private bool _isFirstValue;
        private bool _isAnimating;
        private readonly Animator _animator;
        private float _displayFraction;
        /// <summary>
        /// This is the averaging window in effect. It starts at 6 and is replaced when a different
        /// nonzero smoothing is passed in.
        /// </summary>
        private int _smoothing = 6;
        private List<float> _lastValues = new List<float>(10);
        /// <summary>
        /// Guards _lastValues while it is trimmed, rebuilt, appended to or averaged.
        /// </summary>
        private readonly object _lock = new object();

        #endregion

        #region Constructor

        public GaugeModel()
        {
            _animator = new Animator(this, 800);
            _animator.BeginEvent += () => { _isAnimating = true; };
            _animator.EndEvent += () => { _isAnimating = false; };
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets whether the gauge is enabled.
        /// </summary>
        /// <value>The enabled.</value>
        public bool Enabled { get; set; } = true;

        public string Key { get; set; }

        public float PreviousDisplayValue { get; set; }

        /// <summary>
        /// Gets or sets the offset added to the display value.
        /// </summary>
        /// <value>The static value.</value>
        public float StaticValue { get; set; }

        public float CurrentDisplayValue { get; set; }

        public float CurrentSmoothedValue { get; set; }

        public float CurrentRawValue { get; set; }

        public float MinValue { get; set; }

        public float MaxValue { get; set; }

        public string PreviousInputValue { get; set; }

        public int DefaultInputValue { get; set; }

        public int MinInputValue { get; set; }

        public int MaxInputValue { get; set; }

        public Action<GaugeModel> UpdatedEvent { get; set; }

        #endregion

        #region Computed Properties

        private float DisplayFraction
        {
            get
            {
                // This is the share of the value range covered by CurrentDisplayValue, with the
                // StaticValue offset included. For example, 50 in a range of 0 to 200 gives 0.25.
                return (CurrentDisplayValue - MinValue) / (MaxValue - MinValue);
            }
        }

        #endregion

        #region Update

        public void SwitchedScales()
        {
            // Re-applies the last accepted hex input, or else DefaultInputValue as two hex digits
            // (10 becomes "0A"). Smoothing 0 clears the averaging history.
            var input = !string.IsNullOrEmpty(PreviousInputValue) ? PreviousInputValue : DefaultInputValue.ToString("X2");
            Update(input, 0);
            UpdatedEvent?.Invoke(this);
        }

        public void Update(float input)
        {
            // Unlike the string overload, this skips hex mapping and the animation checks and
            // feeds the value straight in without averaging.
            PreviousDisplayValue = CurrentDisplayValue;
            SetInputValue(input, 0);
        }

        /// <summary>
        /// Updates the gauge from a hexadecimal input value.
        /// </summary>
        /// <param name="data">Hexadecimal input.</param>
        /// <param name="smoothing">Number of values averaged.</param>
        public void Update(string data, int smoothing)
        {
            int inputValue;
            // Input that does not parse as hex is ignored and leaves all state unchanged.
            if (!int.TryParse(data, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out inputValue))
            {
                return;
            }

            PreviousInputValue = data;
            PreviousDisplayValue = CurrentDisplayValue;
            // The input and raw value are stored even when the animation check below then drops
            // the value.
            CurrentRawValue = GetValue(inputValue);

            if (_isAnimating)
            {
                return;
            }

            // This compares against the display value minus the offset, truncated to an integer.
            // Only the first differing value after ResetToDefault animates from the default,
            // rather than jumping.
            if (Math.Abs(CurrentRawValue - (int)(CurrentDisplayValue - StaticValue)) > 0.01 && _isFirstValue)
            {
                _animator.Smoothing = 0;
                _animator.Start(GetValue(DefaultInputValue), CurrentRawValue);
                _isFirstValue = false;
                return;
            }

            SetInputValue(CurrentRawValue, smoothing);
        }

        public void SetInputValue(float input, int smoothing)
        {
            if (input > MaxValue)
            {
                input = MaxValue;
            }

            if (input < MinValue)
            {
                input = MinValue;
            }

            float smoothedValue;
            lock (_lock)
            {
                // With smoothing 0 the history is emptied, so the result below is simply the
                // input.
                if (smoothing == 0)
                {
                    _lastValues.Clear();
                }
                else
                {
                    // When the window size changes, the oldest entries are kept up to the new
                    // size. Adding and then removing at index 0 keeps the newest N: a window of 3
                    // holding 10, 20, 30 plus 40 becomes 20, 30, 40, which averages 30.
                    if (_smoothing != smoothing)
                    {
                        _smoothing = smoothing;
                        var values = new List<float>(smoothing);
                        foreach (var value in _lastValues)
                        {
                            if (values.Count == _smoothing)
                            {
                                break;
                            }

                            values.Add(value);
                        }

                        _lastValues = values;
                    }

                    _lastValues.Add(input);
                    if (_lastValues.Count > _smoothing)
                    {
                        _lastValues.RemoveAt(0);
                    }
                }

                smoothedValue = _lastValues.Count > 0 ? _lastValues.Average() : input;
            }

            CurrentSmoothedValue = smoothedValue;
            _displayFraction = (CurrentSmoothedValue - MinValue) / (MaxValue - MinValue);
            // StaticValue is added after clamping, so CurrentDisplayValue can lie outside
            // MinValue..MaxValue.
            CurrentDisplayValue = MinValue + _displayFraction * Math.Abs(MaxValue - MinValue) + StaticValue;
            UpdatedEvent?.Invoke(this);
        }

        #endregion

        #region Values

        private float GetValue(int inputValue)
        {
            // This is a linear map between ranges. Hex "80" is 128; with inputs 0..255 and values
            // 0..100 it gives 50.196, which is truncated to 50.19.
            var inputFraction = (float)(inputValue - MinInputValue) / (MaxInputValue - MinInputValue);
            return Truncate(MinValue + inputFraction * Math.Abs(MaxValue - MinValue), 2);
        }

        private static float Truncate(float value, int digits)
        {
            var factor = (float)Math.Pow(10, digits);
            // This cuts toward zero instead of rounding, so -1.239 becomes -1.23.
            return (float)(Math.Truncate(factor * value) / factor);
        }

        public void ResetToDefault()
        {
            PreviousInputValue = string.Empty;
            // Setting this flag arms the first-value animation in Update(string). If an animation
            // is already running, only this flag and the cleared input take effect.
            _isFirstValue = true;
            if (!_isAnimating)
            {
                var defaultValue = GetValue(DefaultInputValue);
                // The animation starts from the shown value with the offset removed and ends at
                // the mapped default.
                _animator.Start(CurrentDisplayValue - StaticValue, defaultValue);
                UpdatedEvent?.Invoke(this);
            }
        }

        public int GetDeviceValue(float value)
        {
            // This works from CurrentDisplayValue through DisplayFraction. A display value of 50
            // in 0..100 with inputs 0..255 gives 127.5, which becomes 127.
            return (int)Math.Abs(MinInputValue + DisplayFraction * Math.Abs(MaxInputValue - MinInputValue));
        }

        #endregion
    }
}
