/*
 * Renders one entry of a cell log list: a bold title, beside it either a cell voltage or a
 * temperature, and the record's two timestamps along the bottom. Every value comes from data
 * bindings against the cell's BindingContext, which must offer Title, DisplayNr, IsCellError,
 * IsVoltageError, Voltage, IsTemperatureError, Temperature, HumanTimeStamp and TimeStamp. The
 * voltage and temperature labels sit in the same grid cells. Their visibility bindings to
 * IsVoltageError and IsTemperatureError decide which one appears.
 */
using _velreRia;
using _velreRia.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace _lorvaVia.Views
{
    public class CellLogViewCell : ViewCell
    {
        public CellLogViewCell()
        {
            // The cell is disabled, so the row serves for display only.
            IsEnabled = false;
            var statusFont = App.StatusFont;

            #region MainView

            var titleLabel = new Label()
            {
                Margin = new Thickness(5, 0, 0, 5),
                TextColor = Color.White,
                FontSize = statusFont.FontSize * 1.25,
                FontAttributes = FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.End,
            };
            // Binding paths here resolve against the object the list assigns as this cell's
            // BindingContext.
            titleLabel.SetBinding(Label.TextProperty, "Title");

            if (App.ShowLayout)
                titleLabel.BackgroundColor = Color.Purple;

            var nrLabel = new CellNrView
            {
                FontFamily = statusFont.FontFamily,
                FontSize = statusFont.FontSize,
                IsLastUpdated = false,
                Margin = new Thickness(5, 0, 10, 0),
            };
            nrLabel.SetBinding(CellNrView.NrProperty, "DisplayNr");
            // The cell number appears only when IsCellError is true.
            nrLabel.SetBinding(VisualElement.IsVisibleProperty, "IsCellError");

            if (App.ShowLayout)
                nrLabel.BackgroundColor = Color.Purple;

            var cellLabelFontSize = App.AppViewModel.GetStatusFontSize() * 2;

  		    // IsError is fixed to true because this label is visible only while IsVoltageError is
  		    // true, so a shown voltage is always drawn in its error state.
  		    var cellLabel = new DigitLabel
            {
                HorizontalOptions = LayoutOptions.End,
                Format = "0.00",
                FontSize = cellLabelFontSize,
                IsError = true,
                Margin = new Thickness(10, 0, 10, 0),
            };
            cellLabel.SetBinding(VisualElement.IsVisibleProperty, "IsVoltageError");
            cellLabel.SetBinding(DigitLabel.ValueProperty, "Voltage");

            var voltageLabel = new FontLabel
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontFamily = statusFont.FontFamily,
                FontSize = statusFont.FontSize,
                TextColor = Color.White,
                Text = "V ",
                Margin = new Thickness(0, 0, 10, 0)
            };
            voltageLabel.SetBinding(VisualElement.IsVisibleProperty, "IsVoltageError");

            if (App.ShowLayout)
                voltageLabel.BackgroundColor = Color.Purple;


            // Read as a .NET custom numeric format, the sections are positive;negative;zero. So 5
            // shows as "+05", -3 as "-03" and 0 as "+00", and values of 100 or more keep all their
            // digits, e.g. 123 gives "+123".
            var temperatureLabel = new DigitLabel
            {
                HorizontalOptions = LayoutOptions.End,
                FontSize = cellLabelFontSize,
                Format = "+00;-00;+00",
                Margin = new Thickness(10, 0, 10, 0),
            };
            // Unlike the voltage label, both the error state and the visibility follow
            // IsTemperatureError.
            temperatureLabel.SetBinding(DigitLabel.IsErrorProperty, "IsTemperatureError");
            temperatureLabel.SetBinding(VisualElement.IsVisibleProperty, "IsTemperatureError");
            temperatureLabel.SetBinding(DigitLabel.ValueProperty, "Temperature");

            if (App.ShowLayout)
                temperatureLabel.BackgroundColor = Color.Purple;

            var tempLabel = new FontLabel
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontFamily = statusFont.FontFamily,
                FontSize = statusFont.FontSize,
                TextColor = Color.White,
                Text = "°C",
                Margin = new Thickness(0, 0, 10, 0)
            };
            tempLabel.SetBinding(VisualElement.IsVisibleProperty, "IsTemperatureError");

            if (App.ShowLayout)
                tempLabel.BackgroundColor = Color.Purple;

            // Phones get narrower fixed columns, 70, 100 and 40 wide (210 in total), against 110,
            // 160 and 60 (330 in total) on other idioms.
            var dataWidth1 = Device.Idiom == TargetIdiom.Phone ? 70 : 110;
	        var dataWidth2 = Device.Idiom == TargetIdiom.Phone ? 100 : 160;
	        var dataWidth3 = Device.Idiom == TargetIdiom.Phone ? 40 : 60;

	        // Children use (view, column, row): number in column 0, value in column 1, unit in
	        // column 2. The temperature pair reuses columns 1 and 2 of the voltage pair, so only
	        // the visibility bindings keep the two apart.
	        var dataLayout = new Grid
	        {
	            ColumnSpacing = 0,
	            VerticalOptions = LayoutOptions.End,
	            HorizontalOptions = LayoutOptions.Start,
	            Margin = new Thickness(5, 0, 0, 0),
	            RowDefinitions = new RowDefinitionCollection
	            {
	                new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
	            },
	            ColumnDefinitions = new ColumnDefinitionCollection
	            {
	                new ColumnDefinition { Width = new GridLength(dataWidth1, GridUnitType.Absolute) },
	                new ColumnDefinition { Width = new GridLength(dataWidth2, GridUnitType.Absolute) },
	                new ColumnDefinition { Width = new GridLength(dataWidth3, GridUnitType.Absolute) },
	            },
                Children =
	            {
	                { nrLabel, 0, 0},
	                { cellLabel, 1, 0},
	                { voltageLabel, 2, 0},
                    { temperatureLabel, 1, 0},
                    { tempLabel, 2, 0},
                }
	        };

	        #endregion

	        #region BottomView

            // Bottom row: HumanTimeStamp at the start, TimeStamp after it. Both use the shared
            // clickable style with the sub-text colour.
            var dateLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.End,
                Style = SharedStyles.GetStyle(SharedStylesEnum.Clickable),
                TextColor = SharedStyles.SubTextColor,
            };

            dateLabel.SetBinding(Label.TextProperty, "HumanTimeStamp");

            var timeLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.End,
                Style = SharedStyles.GetStyle(SharedStylesEnum.Clickable),
                TextColor = SharedStyles.SubTextColor,
            };

            timeLabel.SetBinding(Label.TextProperty, "TimeStamp");

            // This row spans both columns of the main grid and fills the width it is given.
            var dateLayout = new StackLayout
            {
                Padding = 0,
                Margin = 0,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { dateLabel, timeLabel },
            };

            if (App.ShowLayout)
                dateLayout.BackgroundColor = new Color(0, 0, 80, 0.1);

			#endregion

			// Row 0 takes the remaining height and row 1 fits the date row. The title spans both
			// columns, while the data grid sits in the auto-width column 1 of the same row, so the
			// two overlap. The title's text and the data grid are both aligned to the bottom of
			// row 0.
			var mainGrid = new Grid
            {
                Padding = new Thickness(5, 0, 5, 5),
                RowSpacing = 0,
                ColumnSpacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                },
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                },
                Children =
                {
                    { titleLabel, 0, 2, 0, 1},
                    { dataLayout, 1, 2, 0, 1},
                    { dateLayout, 0, 2, 1, 2},
                }
            };

            if (App.ShowLayout)
                mainGrid.BackgroundColor = new Color(120, 0, 0, 0.1);

            View = mainGrid;
        }
    }
}
