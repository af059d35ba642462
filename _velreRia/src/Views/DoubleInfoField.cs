/*
 * Builds a read-only numeric row with an icon, a title block with tooltip, a non-editable
 * DoubleEntry and a unit label in grid columns 0 to 3. A BoxView over the entry in the same column
 * catches taps and passes them to a DoubleEntryViewModel binding context. When the binding context
 * changes, positive minimum widths from that view model are applied to the entry and the unit
 * label.
 */
using _velreRia.ViewModels;
using Xamarin.Forms;

namespace _velreRia.Views
{
    public class DoubleInfoField : BaseField
    {
        public DoubleInfoField(Style entryStyle = null, Style unitStyle = null)
        {
            var grid = CreateLayout(true, fixedHeight: BaseApp.FieldHeight);

            // Image
            var icon = GetIconLabel();
            grid.Children.Add(icon, 0, 0);

            // Labels
            var titleLabel = GetTitleLabel();
            var subTitleLabel = GetSubTitleLabel();
            var tooltipButton = GetTooltipButton();
            var labelLayout = GetLabelsLayout(titleLabel, subTitleLabel, tooltipButton);
            grid.Children.Add(labelLayout, 1, 0);

            // Entry
            var entry = new DoubleEntry
            {
                IsReadOnly = true,
                Style = entryStyle ?? SharedStyles.GetStyle(SharedStylesEnum.Entry)
            };
            grid.Children.Add(entry, 2, 0);

            // BoxView
            var boxView = new BoxView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            boxView.GestureRecognizers.Add(new TapGestureRecognizer(
                    (view) => {
                        // Taps do nothing unless the binding context is a DoubleEntryViewModel.
                        if (!(BindingContext is DoubleEntryViewModel vm)) return;

                        vm.OnTapped();
                    }
                ));

            // Added after the entry in the same cell, so it sits on top and receives the touches.
            grid.Children.Add(boxView, 2, 0);

            // Unit
            var labelAfter = GetLabel(SharedStylesEnum.UnitLabel);
            labelAfter.Style = unitStyle ?? SharedStyles.GetStyle(SharedStylesEnum.UnitLabel);
            // Text, visibility and enabled state bind by name to the context's Unit, UnitVisible
            // and IsEnabled properties.
            labelAfter.SetBinding(Label.TextProperty, "Unit");
            labelAfter.SetBinding(IsVisibleProperty, "UnitVisible");
            labelAfter.SetBinding(IsEnabledProperty, "IsEnabled");
            grid.Children.Add(labelAfter, 3, 0);

            // Adjust width
            BindingContextChanged += (sender, e) =>
            {
                if (!(BindingContext is DoubleEntryViewModel vm)) return;

                // A zero or negative width leaves the current WidthRequest unchanged, including
                // one set by an earlier binding context.
                if (vm.EntryMinimumWidth > 0) entry.WidthRequest = vm.EntryMinimumWidth;
                if (vm.UnitLabelMinimumWidth > 0) labelAfter.WidthRequest = vm.UnitLabelMinimumWidth;
            };

            if (BaseApp.ShowLayout)
            {
                icon.BackgroundColor = Color.LightSalmon;
                titleLabel.BackgroundColor = Color.Lime;
                subTitleLabel.BackgroundColor = Color.Green;
                labelLayout.BackgroundColor = Color.Purple;
                this.BackgroundColor = Color.DarkGray;
            }

            this.Content = grid;
        }
    }
}
