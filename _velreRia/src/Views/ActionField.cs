/*
 * A tappable wizard field: an icon in column 0, and a title, subtitle and tooltip button stacked
 * in column 1. It is built with BaseField's layout helpers at BaseApp.FieldHeight. A tap plays the
 * touch animation and runs the command of the bound ActionEntryViewModel.
 */
using _velreRia.ViewModels;
using _123Helpers;
using Xamarin.Forms;

namespace _velreRia.Views
{
    public class ActionField : BaseField
    {
        private SystemLog _log = new SystemLog(typeof(DoubleField));

        public ActionField() : base()
        {
            Grid rootGrid = CreateLayout(true, BaseApp.FieldHeight, 2);

            FontLabel iconImage = GetIconLabel();
            rootGrid.Children.Add(iconImage, 0, 0);

            Label titleLabel = GetTitleLabel();
            Label subTitleLabel = GetSubTitleLabel();
            IconButton tooltipButton = GetTooltipButton();
            Layout labelsLayout = GetLabelsLayout(titleLabel, subTitleLabel, tooltipButton);
            rootGrid.Children.Add(labelsLayout, 1, 0);

            if (BaseApp.ShowLayout)
            {
                titleLabel.BackgroundColor = Color.Lime;
                subTitleLabel.BackgroundColor = Color.Green;
                labelsLayout.BackgroundColor = Color.Purple;
            }

            TapGestureRecognizer tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += (s, e) =>
            {
                // Any other BindingContext, including null, makes the tap do nothing, not even
                // animate.
                ActionEntryViewModel vm = BindingContext as ActionEntryViewModel;
                if (vm == null)
                {
                    return;
                }
                AnimateTouch();
                // The command gets a null parameter. CanExecute is not checked before Execute.
                vm.Command.Execute(null);
            };

            GestureRecognizers.Add(tapGesture);

            Content = rootGrid;
        }
    }
}
