/*
 * Lays out four StatusView readouts for solar input in one horizontal row: current in amperes,
 * power in watts, and energy collected today and in total in kWh. All four use App.StatusFont. The
 * row fills the width instead of centering. Values are set by other code through the exposed
 * properties.
 */
using Xamarin.Forms;

namespace _lorvaVia.Views
{
    public class SolarPanelValuesView : ContentView
    {
        public SolarPanelValuesView()
        {
            var font = App.StatusFont;

            // The format strings give two decimals for today's energy and none for the running
            // total.
            SolarCurrent = new StatusView() { Format = "0.0", Unit = "A", Font = font };
            SolarPower = new StatusView() { Format = "0", Unit = "W", Font = font };
            SolarEnergyCollectedToday = new StatusView() { Format = "0.00", Unit = "kWh today", Font = font };
            SolarEnergyCollectedTotal = new StatusView() { Format = "0", Unit = "kWh total", Font = font };

            Content = new StackLayout
            {
                Spacing = App.ValuesSpacing,
                VerticalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { SolarCurrent, SolarPower, SolarEnergyCollectedToday, SolarEnergyCollectedTotal },
            };
        }

        public StatusView SolarCurrent { get; private set; }
        public StatusView SolarPower { get; private set; }
        public StatusView SolarEnergyCollectedToday { get; private set; }
        public StatusView SolarEnergyCollectedTotal { get; private set; }
    }
}
