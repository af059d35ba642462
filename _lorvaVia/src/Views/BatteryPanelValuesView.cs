/*
 * Shows five StatusView readings in a centred vertical stack: state of charge, current, stored
 * energy, power and voltage. They share App.StatusFont and App.ValuesSpacing. Each reading gets
 * its own format string and unit, and only state of charge gets an info button. The get-only
 * properties give callers access to each reading to update it.
 */
namespace _lorvaVia.Views
{
    using Xamarin.Forms;

    public class BatteryPanelValuesView : ContentView
    {
        public BatteryPanelValuesView()
        {
            // One font object is shared by all five readings, so they render at the same size.
            var font = App.StatusFont;

            BatteryStateOfCharge = new StatusView { Format = "0", Unit = "%", Font = font };
            // Only the state-of-charge reading gets an info button.
            BatteryStateOfCharge.AddInfoButton();
            BatteryCurrent = new StatusView { Format = "0.0", Unit = "A", Font = font };

            BatteryEnergyStored = new StatusView { Format = "0.00", Unit = "kWh", Font = font };

            BatteryPower = new StatusView { Format = "0", Unit = "W", Font = font };

            BatteryVoltage = new StatusView { Format = "0.0", Unit = "V", Font = font };

            var layout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = App.ValuesSpacing,
                Children =
                {
                    BatteryStateOfCharge,
                    BatteryCurrent,
                    BatteryEnergyStored,
                    BatteryPower,
                    BatteryVoltage
                }
            };

            Content = layout;
        }

        public StatusView BatteryStateOfCharge { get; private set; }
        public StatusView BatteryCurrent { get; private set; }
        public StatusView BatteryEnergyStored { get; private set; }
        public StatusView BatteryPower { get; private set; }
        public StatusView BatteryVoltage { get; private set; }


    }
}
