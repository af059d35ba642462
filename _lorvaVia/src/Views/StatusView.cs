/*
 * Shows a number and its unit side by side, with a dash in place of the number while no real value
 * has been set. Changes to Value, Unit and Format, whether assigned directly or through a binding,
 * end in UpdateValue, which rewrites both label texts. The value label sits right-aligned in the
 * right half of the first of three equal columns, and the unit label sits in the second column.
 * AddInfoButton can later place a hidden button in the unit's cell.
 */
using System;
using _velreRia.Helpers;
using _123Helpers;
using Xamarin.Forms;

namespace _lorvaVia.Views
{
    public class StatusView : ContentView
    {
        public static readonly BindableProperty UnitProperty = BindableProperty.Create("Unit", typeof(string), typeof(StatusView), "", BindingMode.TwoWay, propertyChanged: OnUnitPropertyChanged);
        /// <summary>
        /// Routes a binding change through the Unit setter so the labels are refreshed; the setter
        /// stores a value equal to the current one.
        /// </summary>
        static void OnUnitPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is StatusView statusView)
            {
                statusView.Unit = (string)newValue;
            }
        }

        public string Unit
        {
            get => (string)GetValue(UnitProperty);
            set
            {
                SetValue(UnitProperty, value);
                UpdateValue();
            }
        }

        public static readonly BindableProperty FormatProperty = BindableProperty.Create("Format", typeof(string), typeof(StatusView), "0", BindingMode.TwoWay, propertyChanged: OnFormatPropertyChanged);
        /// <summary>
        /// Same pattern as Unit: the setter is reused so UpdateValue runs after a new format string
        /// arrives.
        /// </summary>
        static void OnFormatPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is StatusView statusView)
            {
                statusView.Format = (string)newValue;
            }
        }

        public string Format
        {
            get => (string)GetValue(FormatProperty);
            set
            {
                SetValue(FormatProperty, value);
                UpdateValue();
            }
        }

        readonly StatusLabel _valueLabel;
        readonly StatusLabel _unitLabel;
        readonly Grid _grid;
        /// <summary>
        /// double.MinValue marks that no value has been set yet, so the first UpdateValue shows "-"
        /// instead of a number.
        /// </summary>
        double _value = double.MinValue;
        public StatusView()
        {
            if (App.ShowLayout)
            {
                BackgroundColor = new Color(255, 0, 0, 0.25);
            }

            _valueLabel = new StatusLabel()
            {
                HorizontalTextAlignment = TextAlignment.End,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            if (App.ShowLayout)
            {
                _valueLabel.BackgroundColor = new Color(200, 0, 0, 0.25);
            }

            _unitLabel = new StatusLabel()
            {
                HorizontalTextAlignment = TextAlignment.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            if (App.ShowLayout)
            {
                _unitLabel.BackgroundColor = new Color(200, 0, 0, 0.25);
            }

            var statusLayout = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 8,
                RowDefinitions =
                {
                    new RowDefinition{ Height = new GridLength(1, GridUnitType.Star)},
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star)},
                },
            };

            // Column 1 of this inner grid puts the value in its right half, next to the unit
            // column.
            statusLayout.Children.Add(_valueLabel, 1, 0);

            _grid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 8,
                RowDefinitions =
                {
                    new RowDefinition{ Height = new GridLength(1, GridUnitType.Star)},
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star)},
                },
            };

            // The third column stays empty, so number and unit share the left two thirds of the
            // width.
            _grid.Children.Add(statusLayout, 0, 0);
            _grid.Children.Add(_unitLabel, 1, 0);
            _grid.SetIsHeadless(true);

            Content = _grid;
        }

        public Button InfoButton { get; set; }
        /// <summary>
        /// Must run after the constructor because it uses _grid; each call creates a new button and
        /// replaces the InfoButton reference.
        /// </summary>
        public void AddInfoButton()
        {
            InfoButton = new Button
            {
                WidthRequest = 20,
                HeightRequest = 20,
                CornerRadius = 10,
                Padding = 0,
                Margin = 0,
                BackgroundColor = Color.Red,
                Text = "i",
                TextColor = Color.White,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };

            InfoButton.Effects.Add(Effect.Resolve("torvolio.ButtonNotAllCapsEffect"));
            InfoButton.IsVisible = false;

            // Shares column 1 with the unit label; it stays hidden until a caller sets IsVisible.
            _grid.Children.Add(InfoButton, 1, 0);
        }

        public double Value
        {
            get => _value;
            set
            {
                // Changes smaller than 0.00001 are ignored and do not refresh the label, so
                // 2.000001 after 2.0 keeps the old text.
                if (Math.Abs(_value - value) < 0.00001)
                {
                    return;
                }

                _value = value;
                UpdateValue();
            }
        }

        /// <summary>
        /// Values within 0.00001 of double.MinValue, within 1.0 of -2147483648, or infinite show
        /// "-". Any other value is formatted with Format, so 3.7 with the default "0" shows "4".
        /// </summary>
        void UpdateValue()
        {
            if (double.IsNegativeInfinity(_value) ||
                double.IsPositiveInfinity(_value) ||
                Math.Abs(_value - double.MinValue) < 0.00001 ||
                Math.Abs(_value - -2147483648.0) < 1.0)
            {
                _valueLabel.Text = "-";
            }
            else
            {
                _valueLabel.Text = Value.ToString(Format);
            }

            // The unit text is assigned only when it differs, so repeated value updates leave the
            // unit label untouched.
            if (_unitLabel.Text != Unit)
            {
                _unitLabel.Text = Unit;
            }
        }

        public static readonly BindableProperty FontProperty = BindableProperty.Create(nameof(Font), typeof(Font), typeof(StatusView), Font.Default, BindingMode.TwoWay, propertyChanged: null);
        /// <summary>
        /// Only assignments through this setter copy FontSize to both labels. A value set by a
        /// binding skips the setter because no change callback is registered.
        /// </summary>
        public Font Font
        {
            get => (Font)GetValue(FontProperty);
            set
            {
                SetValue(FontProperty, value);
                _unitLabel.FontSize = value.FontSize;
                _valueLabel.FontSize = value.FontSize;
            }
        }
    }
}
