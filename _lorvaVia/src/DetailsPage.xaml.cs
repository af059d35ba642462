/*
 * Builds the details tab in code: a grid stacks a battery info panel, a cell alarm overview, a
 * highest/lowest cell panel and a list of cells, with a small connection indicator laid over the
 * bottom of the list. Some views follow the view model through bindings (visibility, connection
 * state, list items, tab badge). The others are pushed values by hand when
 * OnViewModelPropertyChanged receives a property name, which it routes to the matching panel
 * method. ViewModel is reassigned from BindingContext whenever the context changes, so the page
 * works only once a DetailsViewModel has been set as its binding context.
 */
using _velreRia;
using _lorvaVia.ViewModels;
using _lorvaVia.Views;
using Xamarin.Forms;

namespace _lorvaVia
{
    public class DetailsPage : BaseContentPage<DetailsViewModel>
    {
        /// <summary>
        /// Assigned once in the constructor.
        /// </summary>
        readonly CellOverviewState _cellOverviewState;
        /// <summary>
        /// Shows the lowest and highest cell readings; it is updated both from the min/max values
        /// and from the exceed flags, so all of them are passed together on each call.
        /// </summary>
        readonly CellHighestLowestCurrentView _cellHighestLowestCurrent;
        readonly BatteryInfoView _batteryInfoState;

        public DetailsPage()
        {
            Title = "Details";
            IconImageSource = "tab_cells.png";
            // The tab badge text follows the view model's BadgeText property through this binding.
            this.SetBinding(Plugin.Badge.Abstractions.TabBadge.BadgeTextProperty, new Binding("BadgeText"));

            // Only iOS gets a top inset of 10; other platforms start the content at the top edge.
            Padding = new Thickness(10, Device.RuntimePlatform == Device.iOS ? 10 : 0, 10, 5);
            BackgroundColor = Color.Black;
            // When App.ShowLayout is set, translucent background colours are used to make the page
            // and grid bounds visible.
            if (App.ShowLayout)
            {
                BackgroundColor = new Color(150, 0, 0, 0.2);
            }

            _batteryInfoState = new BatteryInfoView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0, 0, 0, 0),
            };
            _batteryInfoState.SetBinding(IsVisibleProperty, new Binding(nameof(ViewModel.IsBatteryInfoVisible)));

            _cellOverviewState = new CellOverviewState
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0, 5, 0, 0),
            };

            _cellHighestLowestCurrent = new CellHighestLowestCurrentView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0, 5, 0, 0),
            };
            // Hidden while disconnected; the same flag is also pushed to the panel by hand in
            // OnViewModelPropertyChanged.
            _cellHighestLowestCurrent.SetBinding(IsVisibleProperty, new Binding(nameof(ViewModel.IsConnected)));

            var connectionStatusView = new ConnectionStatusView
            {
                WidthRequest = 14,
                HeightRequest = 14,
                Margin = 5,
                VerticalOptions = LayoutOptions.End,
            };
            connectionStatusView.SetBinding(ConnectionStatusView.IsConnectedProperty, new Binding(nameof(ViewModel.IsConnected)));

            var cellListView = new ListView
            {
                SeparatorVisibility = SeparatorVisibility.None,
                BackgroundColor = Color.Black,
                HasUnevenRows = true,
            };
            // Tapping a row clears the selection straight away, so no row stays selected and the
            // same row can be tapped again; a tap with no item is ignored.
            cellListView.ItemTapped += (_, e) =>
            {
                if (e.Item == null)
                {
                    return;
                }

                cellListView.SelectedItem = null;
            };
            cellListView.ItemTemplate = new DataTemplate(typeof(CellStatusViewCell));
            cellListView.SetBinding(ListView.ItemsSourceProperty, nameof(ViewModel.Cells));

            var grid = new Grid
            {
                RowSpacing = 5,
                ColumnSpacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowDefinitions = { new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } },
                ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) } },
            };
            if (App.ShowLayout)
            {
                grid.BackgroundColor = Color.FromRgba(100, 100, 0, 0.3);
            }
            // Arguments are left, right, top, bottom: each of the three panels spans both columns
            // and takes one of the three top rows.
            grid.Children.Add(_batteryInfoState, 0, 2, 0, 1);
            grid.Children.Add(_cellOverviewState, 0, 2, 1, 2);
            grid.Children.Add(_cellHighestLowestCurrent, 0, 2, 2, 3);
            grid.Children.Add(cellListView, 0, 2, 3, 5);

            // Placed in row 4, column 0, on top of the lower part of the list; it is added after
            // the list, so it is drawn above it, and VerticalOptions End keeps it at the bottom of
            // that row.
            grid.Children.Add(connectionStatusView, 0, 1, 4, 5);

            Content = grid;

            BindingContextChanged += (_, _) =>
            {
                // A context that is not a DetailsViewModel sets ViewModel to null.
                ViewModel = BindingContext as DetailsViewModel;
            };
        }

        /// <summary>
        /// Copies the named property into the panel that shows it; names with no case here are
        /// ignored, and a change to either the voltage or the cell number redraws the whole
        /// reading.
        /// </summary>
        protected override void OnViewModelPropertyChanged(string propertyName)
        {
            switch (propertyName)
            {
                // The highest/lowest panel is told about connection changes directly as well as
                // through its visibility binding.
                case nameof(ViewModel.IsConnected):
                    {
                        _cellHighestLowestCurrent.IsConnected(ViewModel.IsConnected);
                        break;
                    }
                case nameof(ViewModel.IsBatteryStateOfHealthPending):
                    {
                        _batteryInfoState.IsBatteryStateOfHealthPending = ViewModel.IsBatteryStateOfHealthPending;
                        break;
                    }
                case nameof(ViewModel.BatteryStateOfHealth):
                    {
                        _batteryInfoState.BatteryStateOfHealth = ViewModel.BatteryStateOfHealth;
                        break;
                    }
                case nameof(ViewModel.IsBatteryMeasuredCapacityPending):
                    {
                        _batteryInfoState.IsBatteryCapacityPending = ViewModel.IsBatteryMeasuredCapacityPending;
                        break;
                    }
                case nameof(ViewModel.BatteryMeasuredCapacity):
                    {
                        _batteryInfoState.BatteryMeasuredCapacity = ViewModel.BatteryMeasuredCapacity;
                        break;
                    }
                case nameof(ViewModel.ChargedDischargedEnergyToday):
                    {
                        _batteryInfoState.ChargedDischargedEnergyToday = ViewModel.ChargedDischargedEnergyToday;
                        break;
                    }
                case nameof(ViewModel.ChargedEnergyTotal):
                    {
                        _batteryInfoState.ChargedEnergyTotal = ViewModel.ChargedEnergyTotal;
                        break;
                    }
                case nameof(ViewModel.ChargeCycles):
                    {
                        _batteryInfoState.ChargeCycles = ViewModel.ChargeCycles;
                        break;
                    }
                case nameof(ViewModel.MinVoltage):
                case nameof(ViewModel.MinVoltageCellNr):
                    {
                        _cellHighestLowestCurrent.UpdateLowest(ViewModel.MinVoltageCellNr, ViewModel.MinVoltage, ViewModel.ExceedVmin);
                        break;
                    }
                case nameof(ViewModel.MaxVoltage):
                case nameof(ViewModel.MaxVoltageCellNr):
                    {
                        _cellHighestLowestCurrent.UpdateHighest(ViewModel.MaxVoltageCellNr, ViewModel.MaxVoltage, ViewModel.ExceedVmax);
                        break;
                    }
                case nameof(ViewModel.CommunicationError):
                    {
                        _cellOverviewState.Error(ViewModel.CommunicationError);
                        break;
                    }
                case nameof(ViewModel.ExceedTmax):
                    {
                        _cellOverviewState.TempHigh(ViewModel.ExceedTmax);
                        break;
                    }
                case nameof(ViewModel.ExceedTmin):
                    {
                        _cellOverviewState.TempLow(ViewModel.ExceedTmin);
                        break;
                    }
                // An over-voltage flag changes both the overview alarm and the colouring of the
                // highest reading, so both are refreshed; for example, ExceedVmax becoming true
                // redraws the highest cell with the same number and voltage but the new flag.
                case nameof(ViewModel.ExceedVmax):
                    {
                        _cellOverviewState.VoltHigh(ViewModel.ExceedVmax);
                        _cellHighestLowestCurrent.UpdateHighest(ViewModel.MaxVoltageCellNr, ViewModel.MaxVoltage, ViewModel.ExceedVmax);
                        break;
                    }
                case nameof(ViewModel.ExceedVmin):
                    {
                        _cellOverviewState.VoltLow(ViewModel.ExceedVmin);
                        _cellHighestLowestCurrent.UpdateLowest(ViewModel.MinVoltageCellNr, ViewModel.MinVoltage, ViewModel.ExceedVmin);
                        break;
                    }
            }
        }
    }
}
