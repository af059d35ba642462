/*
 * A black terminal screen: bound output text that scrolls, a connection LED, and a command entry
 * with a send button. The view model is set both as BindingContext, so the string-path bindings
 * resolve, and as ViewModel, for the typed Start, Stop and SendCommand calls. The page calls Start
 * each time it appears and Stop each time it disappears.
 */
using _velreRia.ViewModels;
using _velreRia.Views;
using Xamarin.Forms;

namespace _velreRia
{
    public class TerminalPage : BaseContentPage<TerminalViewModel>
    {
        public TerminalPage(TerminalViewModel vm) : base()
        {
            // The "Text", "IsConnected" and "CommandText" bindings below resolve against this
            // context. The ViewModel setter on the next line subscribes to PropertyChanged.
            BindingContext = vm;
            ViewModel = vm;

            BackgroundColor = Color.Black;
            Title = "Terminal";
            // Only iOS gets top padding, 5 units. Elsewhere the top is 0.
            Padding = new Thickness(5, Device.RuntimePlatform == Device.iOS ? 5 : 0, 5, 5);

            if (BaseApp.ShowLayout)
            {
                // Color components clamp to 0..1, so 150 becomes 1 and this gives a 20%-opaque
                // red.
                BackgroundColor = new Color(150, 0, 0, 0.2);
            }

            Label label = new Label
            {
                BackgroundColor = Color.Black,
                TextColor = Color.DarkGreen,
                LineBreakMode = LineBreakMode.WordWrap,
                MaxLines = 500
            };
            // MaxLines is 500, so output past 500 wrapped lines is not drawn.
            label.SetBinding(Label.TextProperty, "Text");

            ScrollView scrollView = new ScrollView
            {
                Orientation = ScrollOrientation.Vertical,
                Content = label,
            };

            ConnectionStatusView ledView = new ConnectionStatusView
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.End,
                WidthRequest = 18,
                HeightRequest = 18
            };
            ledView.SetBinding(ConnectionStatusView.IsConnectedProperty, "IsConnected");

            StackLayout stackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };

            Entry entryCommand = new Entry
            {
                BackgroundColor = Color.Gray,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            entryCommand.SetBinding(Entry.TextProperty, "CommandText");

            Button buttonSend = new Button
            {
                Text = ">",
            };
            // The button's parameter is the entry's live text. SendCommand therefore gets what was
            // typed, alongside the CommandText binding.
            buttonSend.SetBinding(Button.CommandParameterProperty, new Binding { Source = entryCommand, Path = "Text" });
            buttonSend.Command = vm.SendCommand;
            stackLayout.Children.Add(entryCommand);
            stackLayout.Children.Add(buttonSend);

            Grid gridLayout = new Grid
            {
                RowSpacing = 5,
                ColumnSpacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowDefinitions =
                        {
                             new RowDefinition { Height = new GridLength(1, GridUnitType.Star)},
                             new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                        },
                ColumnDefinitions =
                        {
                             new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)}
                        }
            };

            // The output fills the star row. Row 1 is sized to its content.
            gridLayout.Children.Add(scrollView, 0, 0);
            gridLayout.Children.Add(ledView, 0, 1);
            // The LED and the entry row share cell (0,1). The entry row was added last, so it
            // draws over the 18x18 LED at the cell's lower left.
            gridLayout.Children.Add(stackLayout, 0, 1);

            Content = gridLayout;
        }

        /// <summary>
        /// Left empty so view-model changes trigger no extra main-thread work here; the bindings
        /// drive the display.
        /// </summary>
        protected override void OnViewModelPropertyChanged(string propertyName)
        {
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // This runs on every appearance, so returning to the page restarts the view model
            // after the Stop below.
            ViewModel.Start();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ViewModel.Stop();
        }
    }
}
