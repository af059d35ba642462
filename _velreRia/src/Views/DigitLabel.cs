/*
 * Draws a seven-segment style numeric readout by stacking two right-aligned labels in one
 * auto-sized grid cell: a dim background string, such as "8", sits behind the lit value. Every
 * bindable property sends its changes through the same static callback into Refresh. Refresh
 * rebuilds the text, size and color of both labels from the current property values, so only the
 * final values count, not the order they were set in. The constructor sets no label text, so both
 * labels stay empty until some property changes.
 */
using System.Globalization;
using Xamarin.Forms;

namespace _velreRia.Views
{
    public class DigitLabel : ContentView
    {
        private readonly FontLabel _backgroundLabel;
        private readonly FontLabel _valueLabel;

        public DigitLabel()
        {
            // iOS looks the font up by its family name, while other platforms use the bundled file
            // name; size 28 matches the FontSize default.
            var font = Font.OfSize(Device.RuntimePlatform == Device.iOS ? "Digital-7MonoItalic" : "digital7monoitalic.ttf", 28);

            BackgroundColor = Color.Black;

            // TextColor here reads the bindable default, the faint grey, because no binding has
            // applied yet; Refresh reassigns it later.
            _backgroundLabel = new FontLabel
            {
                HorizontalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.End,
                TextColor = BackgroundTextColor,
                FontAttributes = FontAttributes.Italic,
                FontFamily = font.FontFamily,
                FontSize = font.FontSize
            };

            _valueLabel = new FontLabel
            {
                HorizontalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.End,
                TextColor = TextColor,
                FontAttributes = FontAttributes.Italic,
                FontFamily = font.FontFamily,
                FontSize = font.FontSize
            };

            // A single Auto row and column size the cell to the wider of the two labels, and zero
            // spacing keeps them exactly overlapped.
            var grid = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                RowDefinitions = new RowDefinitionCollection { new RowDefinition { Height = GridLength.Auto } },
                ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition { Width = GridLength.Auto } }
            };

            // Tints the grid to show its bounds when layout visualisation is on.
            if (BaseApp.ShowLayout)
            {
                grid.BackgroundColor = Color.FromRgba(240, 50, 0, 0.6);
            }
            // Both labels occupy cell 0,0 (left 0, right 1, top 0, bottom 1); the value label is
            // added second so it draws over the background digits.
            grid.Children.Add(_backgroundLabel, 0, 1, 0, 1);
            grid.Children.Add(_valueLabel, 0, 1, 0, 1);

            Content = grid;
        }

        public double FontSize
        {
            get => (double)base.GetValue(FontSizeProperty);
            set => base.SetValue(FontSizeProperty, value);
        }

        public double Value
        {
            get => (double)base.GetValue(ValueProperty);
            set => base.SetValue(ValueProperty, value);
        }

        public double ShowHigherThan
        {
            get => (double)base.GetValue(ShowHigherThanProperty);
            set => base.SetValue(ShowHigherThanProperty, value);
        }

        public bool IsWarning
        {
            get => (bool)base.GetValue(IsWarningProperty);
            set => base.SetValue(IsWarningProperty, value);
        }

        public bool IsError
        {
            get => (bool)base.GetValue(IsErrorProperty);
            set => base.SetValue(IsErrorProperty, value);
        }

        public string BackgroundFormat
        {
            get => (string)base.GetValue(BackgroundFormatProperty);
            set => base.SetValue(BackgroundFormatProperty, value);
        }

        public double BackgroundValue
        {
            get => (double)base.GetValue(BackgroundValueProperty);
            set => base.SetValue(BackgroundValueProperty, value);
        }

        public string Format
        {
            get => (string)base.GetValue(FormatProperty);
            set => base.SetValue(FormatProperty, value);
        }

        public Color BackgroundTextColor
        {
            get => (Color)base.GetValue(BackgroundTextColorProperty);
            set => base.SetValue(BackgroundTextColorProperty, value);
        }

        public Color TextColor
        {
            get => (Color)base.GetValue(TextColorProperty);
            set => base.SetValue(TextColorProperty, value);
        }

        /// <summary>
        /// FontSize defaults to the 28 chosen in the constructor, and Refresh copies it onto both
        /// labels whenever any property changes.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create(nameof(FontSize), typeof(double), typeof(DigitLabel), 28.0,
                BindingMode.TwoWay, null, OnPropertyChanged);

        /// <summary>
        /// The default ShowHigherThan does not hide this -1, so an unbound control shows "-1" once
        /// Refresh runs.
        /// </summary>
        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create(nameof(Value), typeof(double), typeof(DigitLabel), -1.0,
                BindingMode.TwoWay, null, OnPropertyChanged);

        /// <summary>
        /// double.MaxValue turns off the hiding rule in Refresh; any smaller value turns it on.
        /// </summary>
        public static readonly BindableProperty ShowHigherThanProperty =
            BindableProperty.Create(nameof(ShowHigherThan), typeof(double), typeof(DigitLabel), double.MaxValue,
                BindingMode.TwoWay, null, OnPropertyChanged);

        public static readonly BindableProperty IsWarningProperty =
            BindableProperty.Create(nameof(IsWarning), typeof(bool), typeof(DigitLabel), false,
                                        BindingMode.TwoWay, null, OnPropertyChanged);

        public static readonly BindableProperty IsErrorProperty =
            BindableProperty.Create(nameof(IsError), typeof(bool), typeof(DigitLabel), false,
                                        BindingMode.TwoWay, null, OnPropertyChanged);

        public static readonly BindableProperty BackgroundFormatProperty =
            BindableProperty.Create(nameof(BackgroundFormat), typeof(string), typeof(DigitLabel), "0",
                BindingMode.TwoWay, null, OnPropertyChanged);

        /// <summary>
        /// With the default "0" format this renders as "8", the digit that lights every segment,
        /// used as the unlit backdrop.
        /// </summary>
        public static readonly BindableProperty BackgroundValueProperty =
            BindableProperty.Create(nameof(BackgroundValue), typeof(double), typeof(DigitLabel), 8.0,
                BindingMode.TwoWay, null, OnPropertyChanged);

        public static readonly BindableProperty FormatProperty =
            BindableProperty.Create(nameof(Format), typeof(string), typeof(DigitLabel), "0",
                BindingMode.TwoWay, null, OnPropertyChanged);

        public static readonly BindableProperty BackgroundTextColorProperty =
            BindableProperty.Create(nameof(BackgroundTextColor), typeof(Color), typeof(DigitLabel), Color.FromRgba(55, 55, 55, 0.15),
                BindingMode.TwoWay, null, OnPropertyChanged);

        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(DigitLabel), Color.FromRgb(96, 220, 68),
                BindingMode.TwoWay, null, OnPropertyChanged);

        /// <summary>
        /// Every property above shares this callback, so any change, even to one colour, re-runs
        /// the whole Refresh.
        /// </summary>
        private static void OnPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as DigitLabel)?.Refresh();
        }

        private void Refresh()
        {
            // Background digits
            _backgroundLabel.IsVisible = !BaseApp.IsHighContrastMode;
            _backgroundLabel.TextColor = BackgroundTextColor;
            _backgroundLabel.FontSize = FontSize;
            // Invariant culture keeps '.' as the decimal separator on every device locale; for
            // example, 88.8 with format "00.0" gives "88.8".
            _backgroundLabel.Text = BackgroundValue.ToString(BackgroundFormat, CultureInfo.InvariantCulture);

            // Value
            _valueLabel.TextColor = TextColor;
            _valueLabel.FontSize = FontSize;
            // Values at or below the threshold blank the label: with ShowHigherThan 0, a Value of
            // 0 or -1 is hidden and 0.5 is shown. The MaxValue check is needed because every Value
            // is <= MaxValue and would otherwise be hidden by default.
            if (ShowHigherThan < double.MaxValue && Value <= ShowHigherThan)
            {
                _valueLabel.Text = "";
            }
            else
            {
                _valueLabel.Text = Value.ToString(Format, CultureInfo.InvariantCulture);
            }

            // Warning and error colors
            if (IsWarning && !IsError)
            {
                // Amber only for a warning without an error; when both flags are set, the error
                // branch below wins.
                _valueLabel.TextColor = Color.FromRgb(255, 177, 48);
            }
            else if (IsError)
            {
                // Error red replaces both the normal and the warning colour.
                _valueLabel.TextColor = Color.FromRgb(214, 73, 27);
            }

            if (BaseApp.IsHighContrastMode)
            {
                // Runs last, so white replaces any warning or error colour while the background
                // digits are hidden above.
                _valueLabel.TextColor = Color.White;
            }
        }
    }
}
