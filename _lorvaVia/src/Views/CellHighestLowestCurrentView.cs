/*
 * Shows the lowest and the highest cell voltage side by side. Each panel has a caption and a cell
 * number stacked above a large voltage figure with a "V" unit, and a faint divider line runs under
 * both panels. The constructor builds the whole tree once and keeps the parts that change in
 * fields. UpdateLowest and UpdateHighest then fill or clear one panel each, and IsConnected shows
 * or hides the whole view, clearing both panels when disconnected. Every public method ends with
 * ShowBorders, so the divider is visible exactly when at least one panel is.
 */
using _velreRia;
using _velreRia.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace _lorvaVia.Views
{
	public class CellHighestLowestCurrentView : ContentView
	{
	    private BoxView _bottomBorder;
	    private readonly StackLayout _lowestLayout;
	    private readonly CellNrView _lowestCellNr;
	    private readonly DigitLabel _lowestVoltageValue;
	    private readonly StackLayout _highestLayout;
	    private readonly DigitLabel _highestVoltageValue;
	    private readonly CellNrView _highestCellNr;

	    public CellHighestLowestCurrentView()
		{
#pragma warning disable CS0162 // Unreachable code detected
            // When App.ShowLayout is set, the view's bounds are tinted aqua so its layout area can
            // be seen.
            if (App.ShowLayout)
				BackgroundColor = Color.Aqua;
#pragma warning restore CS0162 // Unreachable code detected

			var statusFont = App.StatusFont;
			// Voltage figures use twice the app's status font size, so they stand out against the
			// status-sized captions and unit labels.
			var mainFontSize = App.AppViewModel.GetStatusFontSize() * 2;
			// Near-white with its alpha multiplied by 0.33, giving a faint divider rather than a
			// solid line.
			var borderColor = Color.FromRgb(240, 240, 240).MultiplyAlpha(0.33);

		    // The divider is one unit tall and inset 30 units from both sides; only ShowBorders
		    // changes its visibility.
		    _bottomBorder = new BoxView
		    {
		        BackgroundColor = borderColor,
		        Margin = new Thickness(30, 0),
		        HorizontalOptions = LayoutOptions.FillAndExpand,
		        HeightRequest = 1
		    };

            // Lowest
            var lowestLabel = new FontLabel
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontFamily = statusFont.FontFamily,
                FontSize = statusFont.FontSize,
                TextColor = Color.White,
                Text = "Lowest"
            };

		    // The cell number gets a fixed width request of 80. IsLastUpdated starts false and is
		    // recomputed on each UpdateLowest call that has a valid cell.
		    _lowestCellNr = new CellNrView
		    {
		        HorizontalOptions = LayoutOptions.Center,
		        FontFamily = statusFont.FontFamily,
		        FontSize = statusFont.FontSize,
		        IsLastUpdated = false,
                WidthRequest = 80
		    };

	        var lowestNrLayout = new StackLayout
	        {
	            Orientation = StackOrientation.Vertical,
	            Spacing = 2,
	            Children = { lowestLabel, _lowestCellNr },
	        };

	        _lowestVoltageValue = new DigitLabel
	        {
	            HorizontalOptions = LayoutOptions.End,
                Format = "0.00",
                FontSize = mainFontSize
	        };
		    var voltageLabelLowest = new FontLabel
		    {
		        HorizontalOptions = LayoutOptions.Start,
		        VerticalTextAlignment = TextAlignment.Center,
		        FontFamily = statusFont.FontFamily,
		        FontSize = statusFont.FontSize,
		        TextColor = Color.White,
		        Text = "V"
		    };

            // Reads left to right as the caption-and-number stack, the voltage figure, then the
            // unit. UpdateLowest and IsConnected hide and show this whole row.
            _lowestLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Horizontal,
                Spacing = 2,
                Children = { lowestNrLayout, _lowestVoltageValue, voltageLabelLowest },
            };


            // Highest
            var highestLabel = new FontLabel
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontFamily = statusFont.FontFamily,
                FontSize = statusFont.FontSize,
                TextColor = Color.White,
                Text = "Highest"
            };

            _highestCellNr = new CellNrView
            {
                HorizontalOptions = LayoutOptions.Center,
                FontFamily = statusFont.FontFamily,
                FontSize = statusFont.FontSize,
                IsLastUpdated = false,
                WidthRequest = 80
            };

            var highestNrLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 2,
                Children = { highestLabel, _highestCellNr },
            };

            // Like the lowest value, this one starts without IsError. The first UpdateHighest or
            // IsConnected(false) call sets it.
            _highestVoltageValue = new DigitLabel
            {
                HorizontalOptions = LayoutOptions.End,
                Format = "0.00",
                FontSize = mainFontSize,
                IsError = false,
            };

            var voltageLabelHighest = new FontLabel
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontFamily = statusFont.FontFamily,
                FontSize = statusFont.FontSize,
                TextColor = Color.White,
                Text = "V"
            };

            _highestLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Horizontal,
                Spacing = 2,
                Children = { highestNrLayout, _highestVoltageValue, voltageLabelHighest },
            };

		    // Children use (view, left, right, top, bottom): the two panels take the equal star
		    // columns of row 0, and the divider spans both columns in the auto-height row 1, which
		    // shrinks to the divider's 1-unit height.
		    var grid = new Grid
		    {
		        ColumnSpacing = 5,
		        VerticalOptions = LayoutOptions.FillAndExpand,
		        HorizontalOptions = LayoutOptions.FillAndExpand,
		        Margin = new Thickness(0, 5),
                RowDefinitions = new RowDefinitionCollection
		        {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                },
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                },
                Children =
		        {
		            {_lowestLayout, 0, 1, 0, 1},
		            {_highestLayout, 1, 2, 0, 1},
		            {_bottomBorder, 0, 2, 1, 2},
		        }
		    };

		    Content = grid;
		}

	    /// <summary>
	    /// Only the whole view's visibility follows connected. On reconnect, each panel keeps
	    /// whatever visibility it had until the next UpdateLowest or UpdateHighest call.
	    /// </summary>
	    public void IsConnected(bool connected)
	    {
            IsVisible = connected;

	        // A disconnect resets both panels to empty, hidden and non-error, so no earlier cell
	        // number, value or error state is left behind.
	        if (!connected)
	        {
	            _lowestLayout.IsVisible = false;
	            _lowestCellNr.Nr = "";
	            _lowestVoltageValue.Value = 0;
	            _lowestVoltageValue.IsError = false;
	            _highestLayout.IsVisible = false;
	            _highestCellNr.Nr = "";
	            _highestVoltageValue.Value = 0;
	            _highestVoltageValue.IsError = false;
	        }

	        ShowBorders();
	    }

	    public void UpdateLowest(int cellNr, double voltage, bool isError)
	    {
	        // A cell number of zero or below means there is no lowest cell to show, so the panel
	        // is cleared and hidden.
	        if (cellNr <= 0)
	        {
	            _lowestCellNr.Nr = "";
	            _lowestVoltageValue.Value = 0;
	            _lowestVoltageValue.IsError = false;
	            _lowestLayout.IsVisible = false;
            }
	        else
	        {
	            var newNr = GetDisplayNr(cellNr);
	            // Flags the number as changed only when the formatted number differs from the one
	            // shown: "#003" followed by "#005" sets the flag, and "#005" again clears it.
	            // Clearing sets Nr to "", so the first valid cell after a clear always counts as
	            // changed.
	            _lowestCellNr.IsLastUpdated = newNr != _lowestCellNr.Nr;
	            _lowestCellNr.Nr = newNr;
	            _lowestVoltageValue.Value = voltage;
	            _lowestVoltageValue.IsError = isError;
	            _lowestLayout.IsVisible = true;
	        }

            ShowBorders();
        }

        /// <summary>
        /// Same rules as UpdateLowest, applied to the highest panel: a cellNr of zero or below
        /// clears and hides it, and IsLastUpdated marks a change of cell number.
        /// </summary>
        public void UpdateHighest(int cellNr, double voltage, bool isError)
	    {
	        if (cellNr <= 0)
	        {
	            _highestCellNr.Nr = "";
	            _highestVoltageValue.Value = 0;
	            _highestVoltageValue.IsError = false;
	            _highestLayout.IsVisible = false;
            }
	        else
	        {
	            var newNr = GetDisplayNr(cellNr);
	            _highestCellNr.IsLastUpdated = newNr != _highestCellNr.Nr;
	            _highestCellNr.Nr = newNr;
	            _highestVoltageValue.Value = voltage;
	            _highestVoltageValue.IsError = isError;
	            _highestLayout.IsVisible = true;
	        }

            ShowBorders();
        }

	    /// <summary>
	    /// Runs at the end of each public method, so the divider is shown when either panel is
	    /// visible and hidden once both are.
	    /// </summary>
	    private void ShowBorders()
	    {
	        var visible = _lowestLayout.IsVisible || _highestLayout.IsVisible;
	        _bottomBorder.IsVisible = visible;
        }

        /// <summary>
        /// Zero-pads to at least three digits, e.g. 7 -&gt; "#007", 42 -&gt; "#042". Four or more
        /// digits are kept whole, e.g. 1024 -&gt; "#1024".
        /// </summary>
        private static string GetDisplayNr(int nr)
        {
            return "#" + nr.ToString("000");
        }
    }
}
