/*
 * Lays out one settings row for an integer value in four grid columns: icon, title block, numeric
 * entry and unit label. The unit label binds to IntegerEntryViewModel members by name. When the
 * binding context becomes that view model, its minimum widths size the entry and the unit label.
 */
using _velreRia.ViewModels;
using Xamarin.Forms;

namespace _velreRia.Views
{
    public class IntegerField : BaseField
    {
        public IntegerField(Style entryStyle = null, Style unitStyle = null)
        {
            //  Grid
            var grid = CreateLayout(includeIcon: true, fixedHeight: BaseApp.FieldHeight, extraAutoColumns: 2);

            // Add icon label
            FontLabel iconLabel = GetIconLabel();
            // Column 0 holds the icon; the labels take column 1, and the entry and unit go in
            // columns 2 and 3.
            grid.Children.Add(iconLabel, 0, 0);

            // Add labels layout => TitleLabel, SubTitleLabel, Tooltip
            var titleLabel = BaseField.GetTitleLabel();
            var subTitleLabel = BaseField.GetSubTitleLabel();
            var tooltipButton = BaseField.GetTooltipButton();
            var labelsLayout = BaseField.GetLabelsLayout(titleLabel, subTitleLabel, tooltipButton);
            grid.Children.Add(labelsLayout, 1, 0);

            // A null entryStyle falls back to the shared Entry style, the same one IntegerEntry
            // sets in its constructor.
            var entry = new IntegerEntry() { Style = entryStyle ?? SharedStyles.GetStyle(SharedStylesEnum.Entry) };
            grid.Children.Add(entry, 2, 0);

            if (Device.RuntimePlatform == Device.iOS)
            {
                entry.BackgroundColor = SharedStyles.FrameBorderColor;
            }

            var labelAfter = BaseField.GetLabel(SharedStylesEnum.UnitLabel);

            labelAfter.Style = unitStyle ?? SharedStyles.GetStyle(SharedStylesEnum.UnitLabel);
            // Bindings name properties only, so they resolve against whatever BindingContext the
            // field gets later.
            labelAfter.SetBinding(Label.TextProperty, nameof(IntegerEntryViewModel.Unit));
            labelAfter.SetBinding(IsVisibleProperty, nameof(IntegerEntryViewModel.UnitVisible));
            labelAfter.SetBinding(IsEnabledProperty, nameof(IntegerEntryViewModel.IsEnabled));
            grid.Children.Add(labelAfter, 3, 0);

            BindingContextChanged += (sender, e) =>
            {
                if (BindingContext is IntegerEntryViewModel vm)
                {
                    // Zero or negative widths leave the automatic size, and a later context with
                    // no minimum keeps the previous request.
                    if (vm.EntryMinimumWidth > 0)
                    {
                        entry.WidthRequest = vm.EntryMinimumWidth;
                    }
                    if (vm.UnitLabelMinimumWidth > 0)
                    {
                        labelAfter.WidthRequest = vm.UnitLabelMinimumWidth;
                    }
                }
            };



            if (BaseApp.ShowLayout)
            {
                iconLabel.BackgroundColor = Color.LightSalmon;
                titleLabel.BackgroundColor = Color.Lime;
                subTitleLabel.BackgroundColor = Color.Green;
                labelsLayout.BackgroundColor = Color.Purple;
                BackgroundColor = Color.DarkGray;
            }

            Content = grid;
        }
    }
}
