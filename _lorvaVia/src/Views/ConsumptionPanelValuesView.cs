/*
 * Lays out four StatusView readouts for consumption in one horizontal row, centered both ways:
 * current in amperes, power in watts, and energy in kWh for today and in total. All four share
 * App.StatusFont. They are exposed as properties so other code can set their values after
 * construction; this view only builds and arranges them.
 */
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace _lorvaVia.Views
{
    public class ConsumptionPanelValuesView : ContentView
    {
        public ConsumptionPanelValuesView()
        {
            var font = App.StatusFont;

            // The format strings set the decimal places: one for current, none for power and total
            // energy, and two for today's energy.
            ConsumptionCurrent = new StatusView() { Format = "0.0", Unit = "A", Font = font };
            ConsumptionPower = new StatusView() { Format = "0", Unit = "W", Font = font };
            EnergyConsumedToday = new StatusView() { Format = "0.00", Unit = "kWh today", Font = font };
            EnergyConsumedTotal = new StatusView() { Format = "0", Unit = "kWh total", Font = font };

            Content = new StackLayout
            {
                Spacing = App.ValuesSpacing,
                VerticalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Children = { ConsumptionCurrent, ConsumptionPower, EnergyConsumedToday, EnergyConsumedTotal },
            };
        }

        public StatusView ConsumptionCurrent { get; private set; }
        public StatusView ConsumptionPower { get; private set; }
        public StatusView EnergyConsumedToday { get; private set; }
        public StatusView EnergyConsumedTotal { get; private set; }
    }
}
