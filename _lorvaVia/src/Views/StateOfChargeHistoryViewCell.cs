/*
 * Builds a non-selectable list row as a grid with one row. The left column takes 0.3 of the width
 * and the right column 0.7, and each holds a white label bound to a property of the row's binding
 * context. Both labels use the font size of App.StatusFont, and their text comes only from the
 * bindings.
 */
using Xamarin.Forms;

namespace _lorvaVia.Views
{
    /// <summary>
    /// List row showing hours ago and charge percentage; its binding context is expected to carry
    /// HoursAgo and Percentage as named on StateOfChargeHistoryItemViewModel.
    /// </summary>
    public class StateOfChargeHistoryViewCell : ViewCell
    {
        public StateOfChargeHistoryViewCell()
        {
            // With IsEnabled set to false on the cell, rows do not take selection.
            IsEnabled = false;

            var font = App.StatusFont;

            var hoursAgo = new Label
            {
                TextColor = Color.White,
                FontSize = font.FontSize * 1,
                FontAttributes = FontAttributes.None,
                VerticalTextAlignment = TextAlignment.End
            };
            // The binding paths come from nameof, so renaming those view-model properties updates
            // the paths instead of silently breaking them.
            hoursAgo.SetBinding(Label.TextProperty, nameof(ViewModels.StateOfChargeHistoryItemViewModel.HoursAgo));

            var percentage = new Label
            {
                TextColor = Color.White,
                FontSize = font.FontSize * 1,
                FontAttributes = FontAttributes.None,
                VerticalTextAlignment = TextAlignment.Start
            };
            percentage.SetBinding(Label.TextProperty, nameof(ViewModels.StateOfChargeHistoryItemViewModel.Percentage));

            var container = new Grid
            {
                RowSpacing = 5,
                ColumnSpacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(0.3, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(0.7, GridUnitType.Star) }
                },
            };

            // This uses Grid.Children.Add(view, left, right, top, bottom): the hours label goes in
            // column 0 and the percentage label in column 1, both in row 0.
            container.Children.Add(hoursAgo, 0, 1, 0, 1);
            container.Children.Add(percentage, 1, 2, 0, 1);

            if (App.ShowLayout)
            {
                container.BackgroundColor = new Color(120, 0, 0, 0.1);
            }

            View = container;
        }
    }
}
