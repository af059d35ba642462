/*
 * Shows one labelled reading as a title, a value and a unit in a single-row grid. The title column
 * takes the remaining width, the value column fits its text, and the unit column is a fixed 36
 * units wide. Title, Value and Unit read and write the label texts directly. The Font setter
 * copies its font size into all three labels. AddInfoButton can place a hidden round "i" button in
 * the value's cell, where it overlays the value text once it is made visible.
 */
namespace _lorvaVia.Views
{
    using _velreRia;
    using _123Helpers;


    using Xamarin.Forms;

    public class BatteryInfoStatusView : ContentView
    {
        /// <summary>
        /// No change callback is registered. A Font set through a binding or SetValue is stored but
        /// never reaches the labels; only the Font property setter resizes them.
        /// </summary>
        public static readonly BindableProperty FontProperty = BindableProperty.Create(
            "Font",
            typeof(Font),
            typeof(BatteryInfoStatusView),
            Font.Default,
            propertyChanged: null,
            defaultBindingMode: BindingMode.OneWay);

        private readonly StatusLabel _titleLabel;
        private readonly StatusLabel _valueLabel;
        private readonly StatusLabel _unitLabel;
        private readonly Grid _grid;

        public BatteryInfoStatusView()
        {
            if (App.ShowLayout)
            {
                BackgroundColor = new Color(255, 0, 0, 0.25);
            }

            // Left-aligned so the title hugs the start of its star-sized column.
            _titleLabel = new StatusLabel
            {
                HorizontalTextAlignment = TextAlignment.Start,
                HorizontalOptions = LayoutOptions.Start
            };

            if (App.ShowLayout)
            {
                _titleLabel.BackgroundColor = new Color(220, 0, 0, 0.25);
            }

            // End-aligned so values of different widths line up against the unit column.
            _valueLabel = new StatusLabel
            {
                HorizontalTextAlignment = TextAlignment.End,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };

            if (App.ShowLayout)
            {
                _valueLabel.BackgroundColor = new Color(210, 0, 0, 0.25);
            }

            _unitLabel = new StatusLabel
            {
                HorizontalTextAlignment = TextAlignment.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            if (App.ShowLayout)
            {
                _unitLabel.BackgroundColor = new Color(200, 0, 0, 0.25);
            }

            // Star, Auto and a 36-unit Absolute column: the title absorbs spare width, and the
            // unit column keeps the same width whatever its text, for example "%" or "kWh".
            _grid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 8,
                RowDefinitions =
                {
                    new RowDefinition {Height =new GridLength  (1, GridUnitType.Auto) }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition {Width =new GridLength(1, GridUnitType.Auto) },
                    new ColumnDefinition {Width =new GridLength(36, GridUnitType.Absolute) }
                }
            };

            // Grid.Children.Add takes the column, then the row: columns 0, 1 and 2 of row 0.
            _grid.Children.Add(_titleLabel, 0, 0);
            _grid.Children.Add(_valueLabel, 1, 0);
            _grid.Children.Add(_unitLabel, 2, 0);

            Content = _grid;
        }

        public Button InfoButton { get; set; }

        public void AddInfoButton()
        {
            // A 20 by 20 button with corner radius 10 is drawn as a circle.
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
                HorizontalOptions = LayoutOptions.Center,
            };

            InfoButton.Effects.Add(Effect.Resolve("123.ButtonNotAllCapsEffect"));
            // Starts hidden; the caller decides when to show it.
            InfoButton.IsVisible = false;

            // Shares column 1 with the value label and is centred in it, so a visible button
            // covers the middle of the value text.
            _grid.Children.Add(InfoButton, 1, 0);
        }
        public string Title
        {
            get => _titleLabel.Text;
            set => _titleLabel.Text = value;
        }
        public string Value
        {
            get => _valueLabel.Text;
            set => _valueLabel.Text = value;
        }
        public string Unit
        {
            get => _unitLabel.Text;
            set => _unitLabel.Text = value;
        }

        public new Font Font
        {
            get => (Font)GetValue(FontProperty);
            // Only FontSize is copied to the labels; other attributes of the Font value are not
            // applied.
            set
            {
                SetValue(FontProperty, value);
                _titleLabel.FontSize = value.FontSize;
                _unitLabel.FontSize = value.FontSize;
                _valueLabel.FontSize = value.FontSize;
            }
        }
    }
}
