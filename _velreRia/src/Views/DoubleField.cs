/*
 * Builds a one-row numeric input field with four grid columns: an icon, a block with title,
 * subtitle and tooltip button, a DoubleEntry, and a unit label. The unit label's text, visibility
 * and enabled state come from bindings on the field's binding context. Whenever that context
 * changes to a DoubleEntryViewModel, its positive minimum widths are applied to the entry and the
 * unit label.
 */
using _velreRia.ViewModels;
using Xamarin.Forms;

namespace _velreRia.Views
{
    public class DoubleField : BaseField
    {
        /// <summary>
        /// Four columns: icon, labels with tooltip, number entry, unit. Null styles fall back to
        /// the shared entry and unit styles.
        /// </summary>
        public DoubleField(Style entryStyle = null, Style unitStyle = null)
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
                Style = entryStyle ?? SharedStyles.GetStyle(SharedStylesEnum.Entry)
            };
            grid.Children.Add(entry, 2, 0);

            // Unit
            var labelAfter = GetLabel(SharedStylesEnum.UnitLabel);
            labelAfter.Style = unitStyle ?? SharedStyles.GetStyle(SharedStylesEnum.UnitLabel);
            // The binding paths are plain strings, so renaming the view-model property breaks the
            // binding without a compile error.
            labelAfter.SetBinding(Label.TextProperty, "Unit");
            labelAfter.SetBinding(IsVisibleProperty, "UnitVisible");
            labelAfter.SetBinding(IsEnabledProperty, "IsEnabled");
            grid.Children.Add(labelAfter, 3, 0);

            // Adjust width
            BindingContextChanged += (sender, e) =>
            {
                // Any other context type, including null, leaves the current widths as they are.
                if (!(BindingContext is DoubleEntryViewModel vm)) return;

                // A width of zero or less keeps the previous WidthRequest. For example, a view
                // model with 80 followed by one with 0 leaves the entry at 80.
                if (vm.EntryMinimumWidth > 0) entry.WidthRequest = vm.EntryMinimumWidth;
                if (vm.UnitLabelMinimumWidth > 0) labelAfter.WidthRequest = vm.UnitLabelMinimumWidth;
            };

            // Debug colours for checking layout bounds.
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
