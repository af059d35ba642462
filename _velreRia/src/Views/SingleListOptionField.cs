/*
 * Builds a tappable settings row showing an icon, a title and the currently selected option, bound
 * to a SingleListOptionEntryViewModel subtype. A tap plays the touch animation and then calls the
 * view model's OnTapped, but only when the binding context is of type T.
 */
using _velreRia.ViewModels;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace _velreRia.Views
{
    public class SingleListOptionField<T> : BaseField where T : SingleListOptionEntryViewModel
    {
        public SingleListOptionField() : base()
        {
            TitleLabel = GetTitleLabel();
            SelectedOptionLabel = GetSubTitleLabel();

            SelectedOptionLabel.SetBinding(Label.TextProperty, nameof(SingleListOptionEntryViewModel.SelectedOption));
            // Visibility follows SubTitleVisible, which BaseEntryViewModel derives from SubTitle,
            // not from SelectedOption.
            SelectedOptionLabel.SetBinding(IsVisibleProperty, nameof(SingleListOptionEntryViewModel.SubTitleVisible));

            // Only columns 0 and 1 are filled below: the icon and the text stack.
            var grid = CreateLayout(true, BaseApp.FieldHeight, 2);

            // The icon colour is set after FontLabel's constructor, so it replaces the white
            // default.
            IconLabel = new FontLabel()
            {
                Style = SharedStyles.GetStyle(SharedStylesEnum.IconLabel),
                TextColor = SharedStyles.IconColor,
            };
            IconLabel.SetBinding(Label.TextProperty, nameof(SingleListOptionEntryViewModel.Icon));

            SelectedOptionLabel.Style = SharedStyles.GetStyle(SharedStylesEnum.SubTitleLabel);

            grid.Children.Add(IconLabel, 0, 0);

            var innerStackLayout = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(0),
                Margin = new Thickness(0)
            };
            innerStackLayout.Children.Add(TitleLabel);
            innerStackLayout.Children.Add(SelectedOptionLabel);


            grid.Children.Add(innerStackLayout, 1, 0);

            Content = grid;

            if (BaseApp.ShowLayout)
            {
                TitleLabel.BackgroundColor = Color.Lime;
                SelectedOptionLabel.BackgroundColor = Color.Green;
                BackgroundColor = Color.DarkGray;
            }
            GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async (view) =>
                {
                    AnimateTouch();
                    // TappedCallback runs OnTapped synchronously and returns a completed task.
                    await (TappedCallback());
                })
            });

        }


        private Task TappedCallback()
        {
            // Any other or null binding context makes the tap do nothing beyond the animation.
            if (!(this.BindingContext is T viewmodel))
                return Task.CompletedTask;

            viewmodel.OnTapped();

            return Task.CompletedTask;
        }

        public Image IconImage { get; private set; }
        public FontLabel IconLabel { get; private set; }
        public Label TitleLabel { get; private set; }
        public Label SelectedOptionLabel { get; private set; }
        public Image ChevronImage { get; private set; }
    }
}
